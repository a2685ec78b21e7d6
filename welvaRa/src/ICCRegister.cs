/*
 * Declares the COM dual interface through which script hosts reach the signing entry point;
 * Register implements it and names it as its default interface.
 */
using System;



using System.Security.Cryptography;

using System.Runtime.InteropServices;

using System.Security.Cryptography.X509Certificates;



using System.Windows.Forms;

using System.Security.Cryptography.Pkcs;

using iTextSharp;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Security;

using RenroRex;

namespace welvaRa
{
    [Guid("6F66285B-449F-40d8-8D65-A2D772492BDA")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)] 
    [ComVisible(true)]
    public interface ICCRegister
    {
        /// <summary>
        /// Dispatch ID 1 is what late-bound callers use to invoke this method, and all six
        /// arguments arrive as strings.
        /// </summary>
        [DispId(1)]
        String assinarGerados(string ficheiro, string nomeFx, string dirRaiz, string respostaID, string logErrors,string UpAssinatura);
    }
}
