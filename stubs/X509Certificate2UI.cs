// Stand-in for Windows' certificate selection dialog, compiled into welvaRa only when not
// building on Windows (Mono's X509Certificate2UI throws NotImplementedException). No dialog is
// shown: it picks the first certificate of the collection that has a private key, and returns
// an empty collection, as a cancelled dialog does, when there is none.
using System.Security.Cryptography.X509Certificates;

namespace welvaRa
{
    internal static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection selected = new X509Certificate2Collection();
            foreach (X509Certificate2 certificate in certificates)
            {
                if (certificate.HasPrivateKey)
                {
                    selected.Add(certificate);
                    break;
                }
            }
            return selected;
        }
    }
}
