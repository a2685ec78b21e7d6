/*
 * Drives Register.assinarGerados, which takes a Base64 PDF, a root URL, an id, a logging flag and
 * upAssinatura, and on success reports the uploaded name FicheiroAssinado_<id>.pdf. Each success
 * case then reads that file back from the portal's received folder and checks the signature with
 * iTextSharp against the first keyed certificate in the CurrentUser My store. The failure cases
 * check the reply text with logging on and off. Signing and failure tests pass a static method to
 * Isolation.InOwnDomain rather than running inline. The last test registers and unregisters the
 * class under HKEY_CLASSES_ROOT and deletes its CLSID key at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.Win32;
using welvaRa;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Needs the test certificate with its key in Mono's CurrentUser My store, as scripts/test.sh puts it
    /// there, and the portal stand-in served by scripts/start.sh.
    /// </summary>
    public class WelvaRaTests
    {
        /// <summary>
        /// The plain failure reply, expected whenever the logging flag is not "true".
        /// </summary>
        const string Failed = "Ocorreu um erro ao assinar o documento, por favor reinicie o browser.";

        /// <summary>
        /// Builds a one-page landscape A4 PDF in memory; MemoryStream.ToArray still returns the
        /// bytes after the writer has closed the stream.
        /// </summary>
        static byte[] Pdf()
        {
            MemoryStream stream = new MemoryStream();
            Document document = new Document(PageSize.A4.Rotate());
            PdfWriter.GetInstance(document, stream);
            document.Open();
            document.Add(new Paragraph("Documento de teste"));
            document.Close();
            return stream.ToArray();
        }

        static string Received(string name)
        {
            return Path.Combine(Site.Folder("stubs/Portal/App_Data/recebidos"), name);
        }

        /// <summary>
        /// Returns the first certificate in the store that has a private key, or null if none has
        /// one.
        /// </summary>
        static X509Certificate2 TestCertificate()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            foreach (X509Certificate2 certificate in store.Certificates)
            {
                if (certificate.HasPrivateKey)
                    return certificate;
            }
            return null;
        }

        [Fact]
        public void SignsThePdfAndUploadsIt()
        {
            Isolation.InOwnDomain(SignCases);
        }

        static void SignCases()
        {
            // Both upAssinatura values are signed in turn, with "0" and with "100".
            foreach (string upAssinatura in new[] { "0", "100" })
                Sign(upAssinatura);
        }

        static void Sign(string upAssinatura)
        {
            // Ticks make each run's file name new, and the suffix keeps the two cases apart within
            // one run.
            string id = DateTime.Now.Ticks + "_" + upAssinatura;
            byte[] original = Pdf();

            string result = new Register().assinarGerados(Convert.ToBase64String(original), "ignored", Site.Root, id, "false", upAssinatura);

            Assert.Equal("Ficheiro assinado com sucesso#FicheiroAssinado_" + id + ".pdf", result);
            byte[] saved = System.IO.File.ReadAllBytes(Received("FicheiroAssinado_" + id + ".pdf"));
            AcroFields fields = new PdfReader(saved).AcroFields;
            string name = (string)fields.GetSignatureNames()[0];
            PdfPkcs7 signature = fields.VerifySignature(name);
            Assert.True(signature.Verify());
            Assert.True(fields.SignatureCoversWholeDocument(name));
            // The signer must be the keyed test certificate, compared by thumbprint.
            Assert.Equal(TestCertificate().Thumbprint, new X509Certificate2(signature.SigningCertificate.GetEncoded()).Thumbprint);
            // With "100" the saved file starts with the original bytes unchanged, as when a
            // signature is appended; with "0" it does not.
            Assert.Equal(upAssinatura != "0", saved.Take(original.Length).SequenceEqual(original));
        }

        [Fact]
        public void ServerErrorReplyGivesTheErrorText()
        {
            Isolation.InOwnDomain(ServerErrorCases);
        }

        static void ServerErrorCases()
        {
            // The URL ends before its query, so the page gets no nomeFx and replies with its error.
            string dirRaiz = Site.Root + "Portal/DMZ/Ficheiros/recebeCertificado.aspx#";
            string ficheiro = Convert.ToBase64String(Pdf());

            // With logging "true" the reply carries the server's error text; with "false" the same
            // failure gives only the plain message.
            Assert.StartsWith("Ocorreu um erro ao enviar o ficheiro: retorno do servidor:erro", new Register().assinarGerados(ficheiro, "", dirRaiz, "1", "true", "0"));
            Assert.Equal(Failed, new Register().assinarGerados(ficheiro, "", dirRaiz, "1", "false", "0"));
            // A root URL under nothing/ also ends in the plain failure message.
            Assert.Equal(Failed, new Register().assinarGerados(ficheiro, "", Site.Root + "nothing/", "1", "false", "0"));
        }

        [Fact]
        public void BadBase64GivesTheExceptionOnlyWhenLogging()
        {
            Isolation.InOwnDomain(BadBase64Cases);
        }

        static void BadBase64Cases()
        {
            string logged = new Register().assinarGerados("not base64!", "", Site.Root, "1", "true", "0");

            // The expected text is built from the FormatException that Convert itself throws for
            // the same input, so it follows the runtime's wording.
            Assert.StartsWith("Ocorreu uma excepção: " + Assert.Throws<FormatException>(() => Convert.FromBase64String("not base64!")).Message, logged);
            Assert.Contains("StackTrace:", logged);
            // The capitalised "False" also yields the plain failure, with no exception details.
            Assert.Equal(Failed, new Register().assinarGerados("not base64!", "", Site.Root, "1", "False", "0"));
        }

        [Fact]
        public void RegisterThenUnregisterTheClass()
        {
            // The CLSID key name is the class GUID in upper case inside braces.
            string clsid = @"CLSID\{" + typeof(Register).GUID.ToString().ToUpper() + "}";
            // InprocServer32 is created first; after unregistering, the key must still exist and
            // only its CodeBase value must be gone.
            Registry.ClassesRoot.CreateSubKey(clsid + @"\InprocServer32").Close();
            try
            {
                Register.RegisterClass(@"HKEY_CLASSES_ROOT\" + clsid);

                Assert.NotNull(Registry.ClassesRoot.OpenSubKey(clsid + @"\Control"));
                Assert.Equal(typeof(Register).Assembly.CodeBase, Registry.ClassesRoot.OpenSubKey(clsid + @"\InprocServer32").GetValue("CodeBase"));
                Assert.Equal("welvaRa.Register", Registry.ClassesRoot.OpenSubKey("welvaRa.Register").GetValue(""));
                Assert.Equal(typeof(Register).GUID.ToString("B").ToUpper(), Registry.ClassesRoot.OpenSubKey(@"welvaRa.Register\CLSID").GetValue(""));

                Register.UnregisterClass(@"HKEY_CLASSES_ROOT\" + clsid);

                Assert.Null(Registry.ClassesRoot.OpenSubKey(clsid + @"\Control"));
                Assert.Null(Registry.ClassesRoot.OpenSubKey(clsid + @"\InprocServer32").GetValue("CodeBase"));
                Assert.Null(Registry.ClassesRoot.OpenSubKey("welvaRa.Register"));
            }
            finally
            {
                // Passing false means no exception if the key is already gone, so cleanup runs
                // even after a failed assert.
                Registry.ClassesRoot.DeleteSubKeyTree(clsid, false);
            }
        }
    }
}
