// Stand-in for the maker's licence service, which can't be had here. It always refuses: no key,
// setting or date passes it.
using System;

namespace GalvoRix
{
    public class LicenseManager
    {
        public static readonly LicenseManager Instance = new LicenseManager();

        public bool ValidateKey(string product)
        {
            return false;
        }
    }

    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message) { }
    }
}
