/*
 * Exposes the COM-creatable signing object. assinarGerados builds a server URL from the root
 * directory and response ID. MyHttpResource.GetFile then has recebeCertificadoActiveX.SignHashed
 * sign the base64 PDF and POSTs the signed bytes to that URL. The server reply is reduced to a
 * status string for the caller, and exceptions become messages rather than propagating.
 * RegisterClass and UnregisterClass run during COM registration to add and remove the Control key,
 * the CodeBase value and the ProgId entries.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Net;

using System.Security.Cryptography;
using RenroRex;

using iTextSharp;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Windows.Forms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Security;
using System.Security.Cryptography.Pkcs;
using System.Reflection;

namespace welvaRa
{
    
    /// <summary>
    /// With ClassInterfaceType.None, COM clients see ICCRegister as the class's members, alongside
    /// the IObjectSafety members inherited from IObjectSafetyImpl.
    /// </summary>
    [ProgId("welvaRa.Register")]
    [Guid("A68B19C8-9DB4-49e4-912F-37FB44968528")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ICCRegister))]
    [ComVisible(true)]
    public class Register : IObjectSafetyImpl, ICCRegister
    {
        #region Nested Types
        /// <summary>
        /// Holds one target URL; GetFile signs the document and POSTs it there in a single request.
        /// </summary>
        private class MyHttpResource
        {
            #region Private Fields
            private string m_url;
            #endregion

            #region Constructor/Destructor

            public MyHttpResource(string url)
            {
                this.m_url = url;
            }

            #endregion

            #region Retrieve IE Proxy Settings
            /// <summary>
            /// Uses the proxy that the default request settings choose for this URL, and attaches
            /// the current user's default credentials to it.
            /// </summary>
            static WebProxy QueryIEProxySettings(string strFileURL)
            {
                HttpWebRequest wrGETURL = (HttpWebRequest)WebRequest.Create(strFileURL);                
                WebProxy myProxy = new WebProxy(wrGETURL.Proxy.GetProxy(new Uri(strFileURL)));
                myProxy.Credentials = CredentialCache.DefaultCredentials; 
                return myProxy;
            }
            #endregion

            #region GetFile
            /// <summary>
            /// Signs, then uploads, and returns the server's body text. With doLog true, a trail of
            /// progress markers is appended after ' Log -&gt; ', and a WebException is swallowed so
            /// the partial log comes back; with doLog false it is rethrown. UpAssinatura is passed
            /// through as the vertical position of the signature box.
            /// </summary>
            public string GetFile(string ficheiro, bool doLog, int UpAssinatura)
            {

                   string logErrors = "Funcao GetFile; ";
                    string receiveString = "";
                    HttpWebResponse httpResponse = null;
                    try
                    {
                        HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(this.m_url);

                        httpReq.Proxy=MyHttpResource.QueryIEProxySettings(m_url.ToLower().Replace("https", "http"));

                        logErrors += " credenciais OK;";
                        httpReq.Method = "POST";
                        httpReq.AllowWriteStreamBuffering = true;

                        logErrors += " antes invocar OK;";
                        Stream PostData = null;

                        // If opening the request stream fails with the proxy set, a fresh request
                        // without the explicit proxy is tried once; a second failure propagates.
                        try
                        {
                            PostData = httpReq.GetRequestStream();
                        }
                        catch (Exception)
                        {
                            httpReq = (HttpWebRequest)WebRequest.Create(this.m_url);
                            httpReq.Method = "POST";
                            httpReq.AllowWriteStreamBuffering = true;
                            PostData = httpReq.GetRequestStream();
                        }


                        byte[] signedPdf;



                        // Signing happens after the request stream is opened, so the certificate
                        // picker dialog appears while the connection is pending.
                        recebeCertificadoActiveX.SignHashed(ficheiro, out signedPdf,UpAssinatura);

                        PostData.Write(signedPdf, 0, signedPdf.Length);
                        PostData.Close();

                        logErrors += " tudo bem, vai invocar OK;";

                        // The body is read as UTF-8; the reader is closed here and the response
                        // itself in the outer finally.
                        httpResponse = (HttpWebResponse)httpReq.GetResponse();
                        Stream respStream = httpResponse.GetResponseStream();
                        StreamReader reader = new StreamReader(respStream, Encoding.UTF8);
                        try
                        {
                            receiveString = reader.ReadToEnd();
                        }
                        finally
                        {
                            reader.Close();
                        }
                    }
                    catch (WebException err)
                    {
                        // Only WebException is caught; other exceptions, such as those from
                        // signing, reach assinarGerados.
                        logErrors = logErrors + "deu erro Aki:" + err.Message;
                        if (!doLog)
                            throw;
                    }
                    finally
                    {
                        if (httpResponse != null)
                        {
                            httpResponse.Close();
                        }
                    }
                    if (doLog)
                    {
                        return receiveString + " Log -> " + logErrors;
                    }
                    else
                    {
                        return receiveString;
                    }
            }
            #endregion
        }

        /// <summary>
        /// Lists certificates from the current user's MY store through CryptoAPI calls; Init fills
        /// the collection and the indexer reads it.
        /// </summary>
        private class MyCerts 
    {
        System.Security.Cryptography.X509Certificates.X509CertificateCollection m_certs;
        #region win32 api
        /// <summary>
        /// Provider 10 selects the system store provider and 0x00010000 the current-user location,
        /// matching the native CryptoAPI constants.
        /// </summary>
        static int CERT_STORE_PROV_SYSTEM = 10;
        static int CERT_SYSTEM_STORE_CURRENT_USER = 0x00010000;

        [DllImport("CRYPT32", EntryPoint = "CertOpenStore",
            CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CertOpenStore(int storeProvider,
            int encodingType, int hcryptProv, int flags, String pvPara);

        [DllImport("CRYPT32", EntryPoint = "CertEnumCertificatesInStore",
              CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CertEnumCertificatesInStore(
            IntPtr storeProvider, IntPtr prevCertContext);

        [DllImport("CRYPT32", EntryPoint = "CertCloseStore",
              CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CertCloseStore(IntPtr storeProvider, int flags);
        #endregion
        public MyCerts()
        {
            m_certs = new System.Security.Cryptography.X509Certificates.X509CertificateCollection();
        }
        public int Init()
        {
            IntPtr store = CertOpenStore(MyCerts.CERT_STORE_PROV_SYSTEM, 0, 0,
                                          MyCerts.CERT_SYSTEM_STORE_CURRENT_USER,
                                          "MY");
            // Each call passes the previous context, and enumeration continues from it until
            // IntPtr.Zero marks the end.
            IntPtr pc = CertEnumCertificatesInStore(store, IntPtr.Zero);
            int i = 0;
            while (pc != IntPtr.Zero)
            {
                m_certs.Insert(i++, new System.Security.Cryptography.X509Certificates.X509Certificate(pc));
                pc = CertEnumCertificatesInStore(store, pc);
            }
            CertCloseStore(store, 0);
            // Returns the number of certificates held; calling Init again adds to the existing
            // collection rather than replacing it.
            return m_certs.Count;
        }
        public System.Security.Cryptography.X509Certificates.X509Certificate this[int index]
        {
            get
            {
                // An out-of-range index yields null instead of throwing.
                if ((index < 0) || (index >= m_certs.Count))
                    return null;
                return m_certs[index];
            }
        }
    };
        #endregion
        #region ICCRegister Members

        /// <summary>
        /// Returns a status string in every case. On success it is 'Ficheiro assinado com sucesso#'
        /// plus the last '==='-separated segment of the reply; otherwise it is an error message
        /// whose detail depends on logErrors being 'true' in any letter case. If UpAssinatura does
        /// not parse as an integer, the catch returns an error message.
        /// </summary>
        public  string assinarGerados(string ficheiro, string nomeFx, string dirRaiz, string respostaID, string logErrors,string UpAssinatura)
        {
            try
            {
                bool log = logErrors.ToLower() == "true";
                string s = "{0}Portal/DMZ/Ficheiros/recebeCertificado.aspx?nomeFx=FicheiroAssinado_{1}.pdf&enc={2}&info={3}";

                // Only the info value is URL-encoded; the enc value goes into the query exactly as
                // Encrypt returns it.
                MyHttpResource mhr = new MyHttpResource(String.Format(s, dirRaiz, respostaID, RenroRex.Utils.Cryptography.Encrypt("ENCRYPTION_KEY_PLACEHOLDER", String.Format("FicheiroAssinado_{0}.pdf", respostaID)),System.Web.HttpUtility.UrlEncode(RenroRex.Utils.Cryptography.Encrypt("ENCRYPTION_KEY_PLACEHOLDER", respostaID))));
                string reply = mhr.GetFile(ficheiro, log, int.Parse(UpAssinatura));

                // Any reply containing 'erro' in any letter case counts as a failure. With logging
                // on, a caught WebException also lands here, since its log text contains 'erro'.
                if (reply.ToLower().Contains("erro"))
                {
                    if (log)
                        return ("Ocorreu um erro ao enviar o ficheiro: retorno do servidor:" + reply);
                    else
                        return ("Ocorreu um erro ao assinar o documento, por favor reinicie o browser.");
                }
                // For example, reply 'ok===abc' yields 'Ficheiro assinado com sucesso#abc', and a
                // reply without '===' is returned whole after the '#'. With logging on, the ' Log
                // -> ...' text stays inside the last segment.
                string[] parts = reply.Split(new string[] { "===" }, StringSplitOptions.None);
                return ("Ficheiro assinado com sucesso#" + parts[parts.Length - 1]);
            }
            catch (Exception e1)
            {
                // The flag is recomputed here because the try block's local log is not in scope
                // inside the catch.
                if (logErrors.ToLower() == "true")
                    return ("Ocorreu uma excepção: " + e1.Message + " \n StackTrace: " + e1.StackTrace);
                else return ("Ocorreu um erro ao assinar o documento, por favor reinicie o browser.");
            }
        }

        #endregion
        #region pickCert
        /// <summary>
        /// Shows a single-selection dialog over the user's personal store and returns the first
        /// chosen certificate.
        /// </summary>
        static X509Certificate2 PickCertificate()
        {
            // get the certs from the user's personal store.
            X509Store st = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                st.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection col = X509Certificate2UI.SelectFromCollection(
                    st.Certificates,
                    // the caption, text and selection style for the 
                    // certficates selection dialog
                    "Certificados", "Escolha o certificado que deseja utilizar para a assinatura",
                    X509SelectionFlag.SingleSelection);
                X509Certificate2 c = col[0];
                st.Close();
                return c;
            }
            finally
            {
                st.Close();
            }
        }
        #endregion


        #region instalacao dos dlls

        /// <summary>
        /// Called during COM registration with a key of the form HKEY_CLASSES_ROOT\CLSID\{guid};
        /// stripping the prefix leaves a path that can be opened under Registry.ClassesRoot.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterClass(string key)
        {
            // Strip off HKEY_CLASSES_ROOT\ from the passed key as I don't need it
            StringBuilder sb = new StringBuilder(key);
            sb.Replace(@"HKEY_CLASSES_ROOT\", "");

            // Open the CLSID\{guid} key for write access
            RegistryKey k = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);

            // And create the 'Control' key - this allows it to show up in
            // the ActiveX control container 
            RegistryKey ctrl = k.CreateSubKey("Control");
            ctrl.Close();

            // Next create the CodeBase entry - needed if not string named and GACced.
            RegistryKey inprocServer32 = k.OpenSubKey("InprocServer32", true);
            inprocServer32.SetValue("CodeBase", Assembly.GetExecutingAssembly().CodeBase);
            inprocServer32.Close();

            // Finally close the main key
            k.Close();
            //Agora os novos
            RegistryKey progIdKey = Registry.ClassesRoot.CreateSubKey("welvaRa.Register");
            progIdKey.SetValue("", "welvaRa.Register");
            RegistryKey clsidKey = progIdKey.CreateSubKey("CLSID");
            // Removing 'CLSID\' leaves just the braced GUID, e.g. 'CLSID\{A68B...}' becomes
            // '{A68B...}'.
            clsidKey.SetValue("", sb.ToString().Replace(@"CLSID\", ""));
            clsidKey.Close();
            progIdKey.Close();


        }
        [ComUnregisterFunction]
        public static void UnregisterClass(string key)
        {
            // Again strip off HKEY_CLASSES_ROOT\ from the passed key as I don't need it
            StringBuilder sb = new StringBuilder(key);
            sb.Replace(@"HKEY_CLASSES_ROOT\", "");

            // Open HKCR\CLSID\{guid} for write access
            RegistryKey k = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);

            // Delete the 'Control' key, but don't throw an exception if it does not exist
            k.DeleteSubKey("Control", false);

            // Next open up InprocServer32
            RegistryKey inprocServer32 = k.OpenSubKey("InprocServer32", true);

            // And delete the CodeBase value, again not throwing if missing 
            inprocServer32.DeleteValue("CodeBase", false);
            inprocServer32.Close();

            // Finally close the main key 
            k.Close();
            // Removes the whole ProgId tree created by RegisterClass; DeleteSubKeyTree throws if
            // that key is absent.
            Registry.ClassesRoot.DeleteSubKeyTree("welvaRa.Register");
        }
        #endregion
    }
}
