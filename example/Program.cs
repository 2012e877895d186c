/*
 * Creates a component whose constructor asks the licence manager to validate it, and turns the
 * outcome into the exit code: 0 when accepted, 1 on refusal.
 */
using System;
using System.ComponentModel;

namespace Example
{
    [LicenseProvider(typeof(Licensing.LicenseKeyProvider))]
    internal class LicensedComponent
    {
        internal LicensedComponent()
        {
            // When the provider refuses, this throws a LicenseException, so construction itself
            // fails.
            LicenseManager.Validate(typeof(LicensedComponent), this);
        }
    }

    internal static class Start
    {
        private static int Main()
        {
            try
            {
                new LicensedComponent();
                Console.WriteLine("The licence was accepted.");
                return 0;
            }
            catch (LicenseException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
