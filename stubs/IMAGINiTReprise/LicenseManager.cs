// Stand-in for the licence manager: checks a product out of a licence file. The stand-in grants no
// licence: it reads nothing from the file and refuses every checkout, saying why.
using System.IO;

namespace IMAGINiTReprise
{
    public static class LicenseManager
    {
        // Error codes of a refused checkout.
        private const int LicenseFileNotFound = -1;
        private const int NoLicenseForProduct = -5;

        // Returns 0 when the product is checked out; the stand-in always returns an error code.
        public static int CheckOut(string product, string version, int count, string licenseFile, string options, ref LMHandle64 handle)
        {
            if (string.IsNullOrEmpty(licenseFile) || !File.Exists(licenseFile))
            {
                handle = new LMHandle64($"License file not found: {licenseFile}");
                return LicenseFileNotFound;
            }
            handle = new LMHandle64($"No license for {product} version {version} ({count}) in {licenseFile}: this licence manager grants none");
            return NoLicenseForProduct;
        }

        public static string GetErrorMessage(ref LMHandle64 handle)
        {
            return handle.ErrorMessage;
        }
    }
}
