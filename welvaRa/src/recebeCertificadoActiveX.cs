/*
 * Produces a signed PDF from base64 input using iTextSharp and a certificate from the user's
 * Windows store. SignHashed asks the user to pick a certificate and writes the stamped document to
 * a temporary file in the user's documents folder. It then reserves space for the signature,
 * hashes the covered byte ranges with SHA-1, and signs that hash through SignMsg. The result is
 * written into the reserved space before the file bytes are returned. Assinar follows the same
 * reserve-hash-fill order, but with an image appearance and a detached signature over the raw
 * range bytes.
 */
using System;

using System.Collections;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using iTextSharp;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Windows.Forms;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Security;
using System.Security.Cryptography.Pkcs;

namespace welvaRa
{
    public class recebeCertificadoActiveX
    {

        /// <summary>
        /// The steps must run in this order: PreClose fixes the file layout and exposes
        /// RangeStream, the signature is computed from that stream, and Close fills the reserved
        /// Contents entry. Only then does retArray receive the finished file, after which the
        /// temporary file is deleted.
        /// </summary>
        public static void SignHashed(string ficheiro, out byte[] retArray,int UpAssinatura)
        {
            X509Certificate2 cert = GetCertificate();

        Org.BouncyCastle.X509.X509CertificateParser cp = new Org.BouncyCastle.X509.X509CertificateParser();
        // The chain holds only the signer's certificate, converted to a BouncyCastle object
        // because iTextSharp expects that type.
        Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { cp.ReadCertificate(cert.RawData) };

        byte[] bi = Convert.FromBase64String(ficheiro);

     
        PdfReader r = new PdfReader(bi);
        // Uses the fixed name tempAssinatura.pdf in the Personal folder, and removes any existing
        // copy before the stamper recreates it.
        string fx = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\tempAssinatura.pdf";
        if (System.IO.File.Exists(fx))
            System.IO.File.Delete(fx);
        
        PdfStamper st;
        // With UpAssinatura 0 the whole document is rewritten; any other value uses append mode,
        // which keeps earlier revisions and signatures intact.
        if (UpAssinatura==0)
            st = PdfStamper.CreateSignature(r, new System.IO.FileStream(fx, System.IO.FileMode.Create), '\0');
        else
            st = PdfStamper.CreateSignature(r, new System.IO.FileStream(fx, System.IO.FileMode.Create), '\0', null, true);     
      
   
        PdfSignatureAppearance sap = st.SignatureAppearance;

        // The box spans x 550 to 750 and y UpAssinatura to UpAssinatura+100 on page 1; e.g. 200
        // gives y 200 to 300.
        sap.SetVisibleSignature(new iTextSharp.text.Rectangle(550, UpAssinatura, 750, UpAssinatura+100), 1, null);

        sap.SignDate = DateTime.Now;
        sap.SetCrypto(null, chain, null, null);
        sap.Acro6Layers = true;
        sap.Render = iTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.NameAndDescription;

        // Filter Adobe.PPKMS with subfilter adbe.pkcs7.sha1 declares that Contents holds a PKCS#7
        // whose embedded content is the SHA-1 digest of the byte ranges, which is what
        // SignMsg(hash, cert, false) produces.
        PdfSignature dic = new PdfSignature(PdfName.AdobePpkms, PdfName.AdbePkcs7Sha1);

        dic.Date = new PdfDate(sap.SignDate);
        dic.Name = PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN");
        if (sap.Reason != null)
            dic.Reason = sap.Reason;
        if (sap.Location != null)
            dic.Location = sap.Location;
        sap.CryptoDictionary = dic;
        int csize = 4000;
        System.util.NullValueDictionary<PdfName, int> th = new System.util.NullValueDictionary<PdfName, int>();

        // Contents is reserved as a hex string: 4000 bytes take 8000 hex digits plus two angle
        // brackets, 8002 in all. The PKCS#7 must not exceed 4000 bytes, or the Array.Copy below
        // throws.
        th[PdfName.Contents] = csize * 2 + 2;
        sap.PreClose(th);

        SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
        System.IO.Stream str = sap.RangeStream;
        int read = 0;
        byte[] buff = new byte[8192];
        // RangeStream yields every byte of the file except the reserved Contents value, and
        // TransformBlock feeds those bytes to SHA-1 in chunks of up to 8192.
        while ((read = str.Read(buff, 0, buff.Length)) > 0)
        {
            sha1.TransformBlock(buff, 0, read, buff, 0);

        }
        // An empty final block completes the hash so that sha1.Hash becomes readable.
        sha1.TransformFinalBlock(buff, 0, 0);

        byte[] pk = SignMsg(sha1.Hash, cert, false);

        // Unused tail bytes stay zero, padding the signature out to the reserved size.
        byte[] outc = new byte[csize];

        PdfDictionary dic2 = new PdfDictionary();

        Array.Copy(pk, 0, outc, 0, pk.Length);

        dic2.Put(PdfName.Contents, new PdfString(outc).SetHexWriting(true));
        sap.Close(dic2);

        retArray = System.IO.File.ReadAllBytes(fx);

        System.IO.File.Delete(fx);
        }
        /// <summary>
        /// Returns null when the dialog closes with nothing selected.
        /// </summary>
        public static X509Certificate2 GetCertificate()
        {           
                X509Store store = null;
                store = new X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection col = store.Certificates;
                X509Certificate2 chosen = null;
                X509Certificate2Collection selected = X509Certificate2UI.SelectFromCollection(col, "Certificates", "Select one to sign", X509SelectionFlag.SingleSelection);
                if (selected.Count > 0)
                {
                    X509Certificate2Enumerator enumerator = selected.GetEnumerator();
                    enumerator.MoveNext();
                    chosen = enumerator.Current;
                }
                store.Close();
                return (chosen);
        }
        /// <summary>
        /// Wraps msg in a CMS SignedData signed by signerCert. With detached false the message is
        /// embedded, and with true only the signature is kept. Only the end certificate is
        /// included, and passing silent false lets the key provider prompt the user, e.g. for a
        /// PIN.
        /// </summary>
        public static byte[] SignMsg(byte[] msg, X509Certificate2 signerCert, bool detached)
        {
          ContentInfo contentInfo = new ContentInfo(msg);
          SignedCms signedCms = new SignedCms(contentInfo, detached);
          CmsSigner cmsSigner = new CmsSigner(signerCert);
          cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
          signedCms.ComputeSignature(cmsSigner, false);

          return signedCms.Encode();
        }

        /// <summary>
        /// Runs the same signing sequence but draws an image and a chosen font in the appearance,
        /// uses the adbe.pkcs7.detached subfilter, and signs the range bytes themselves. The sign
        /// date is truncated to midnight by reparsing today's short date.
        /// </summary>
        static void Assinar(string texto, float escalaImagem, iTextSharp.text.Font f, iTextSharp.text.Image img, X509Certificate2 card, Org.BouncyCastle.X509.X509Certificate[] chain, PdfSignatureAppearance sap)
        {
            sap.Image = img;
            sap.ImageScale = escalaImagem;

            img.Alignment = iTextSharp.text.Image.RIGHT_ALIGN | iTextSharp.text.Image.TEXTWRAP;
            sap.Layer2Font = f;
            sap.SignDate = DateTime.Parse(DateTime.Now.ToShortDateString());
            sap.SetCrypto(null, chain, null, null);
            sap.Reason = texto;
            sap.Acro6Layers = true;
            PdfSignature dic = new PdfSignature(
                PdfName.AdobePpklite,
                PdfName.AdbePkcs7Detached);

            dic.Date = new PdfDate(sap.SignDate);
            dic.Name = PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN");
            if (sap.Reason != null)
                dic.Reason = sap.Reason;
            if (sap.Location != null)
                dic.Location = sap.Location;
            sap.CryptoDictionary = dic;
            int csize = 4000;
            System.util.NullValueDictionary<PdfName, int> tdic = new System.util.NullValueDictionary<PdfName, int>();
            tdic[PdfName.Contents] = csize * 2 + 2;
            sap.PreClose(tdic);

            // The range bytes are buffered in memory because a detached CMS is computed over the
            // whole content, unlike the streamed hash in SignHashed.
            System.IO.Stream s = sap.RangeStream;
            System.IO.MemoryStream mss = new System.IO.MemoryStream();
            int read = 0;
            byte[] buff = new byte[8192];
            while ((read = s.Read(buff, 0, buff.Length)) > 0)
            {
                mss.Write(buff, 0, read);
            }

            byte[] pk = SignMsg(mss.ToArray(), card, true);
            byte[] outc = new byte[csize];
            PdfDictionary dic2 = new PdfDictionary();
            Array.Copy(pk, 0, outc, 0, pk.Length);

            dic2.Put(PdfName.Contents, new PdfString(outc).SetHexWriting(true));

            sap.Close(dic2);
            sap = null;
        }
    }
}
