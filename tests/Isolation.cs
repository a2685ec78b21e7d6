using System;

namespace Security.Tests
{
    /// <summary>
    /// Runs a test in an application domain of its own. Under Mono, the first use of System.Web in
    /// a domain (a Page, HttpUtility) switches its ConfigurationManager to the web's configuration,
    /// which hides the test config from the library; a test that names another config file needs
    /// its own domain too.
    /// </summary>
    static class Isolation
    {
        public static void InOwnDomain(CrossAppDomainDelegate test, string configurationFile = null)
        {
            AppDomain domain = AppDomain.CreateDomain("test", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configurationFile ?? AppDomain.CurrentDomain.SetupInformation.ConfigurationFile });
            try
            {
                domain.SetData("test", test);
                domain.DoCallBack(RunStoredTest);
                if (domain.GetData("failure") != null)
                    throw new Xunit.Sdk.XunitException((string)domain.GetData("failure"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        static void RunStoredTest()
        {
            try
            {
                ((CrossAppDomainDelegate)AppDomain.CurrentDomain.GetData("test"))();
            }
            catch (Exception e)
            {
                AppDomain.CurrentDomain.SetData("failure", e.ToString());
            }
        }
    }
}
