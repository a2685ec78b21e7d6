/*
 * Supplies a fixed IObjectSafety answer that Register inherits: a query reports the same option
 * set as both supported and enabled, and a request to change it returns success but changes
 * nothing.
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
    public class IObjectSafetyImpl : IObjectSafety
    {

        #region IObjectSafety Members

        /// <summary>
        /// The iid argument is not examined, so every interface gets the same answer: value 3 (1 |
        /// 2) in both out parameters and a return value of 0 (S_OK).
        /// </summary>
        public long GetInterfaceSafetyOptions(ref Guid iid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            pdwSupportedOptions = (int)this.m_options;
            pdwEnabledOptions = (int)this.m_options;
            return 0;
        }

        /// <summary>
        /// Returns 0 without touching m_options, so later queries still report 3.
        /// </summary>
        public long SetInterfaceSafetyOptions(ref Guid iid, int dwOptionSetMask, int dwEnabledOptions)
        {
            return 0;
        }

        private ObjectSafetyOptions m_options = ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_CALLER | ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_DATA;
        #endregion
    }
}
