// Stand-in for Aspose.Email's License. It can verify no licence key, so it always refuses.
using System;

namespace Aspose.Email
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("Licence " + licenseName + " cannot be verified: this stand-in for Aspose.Email accepts no licence.");
        }
    }
}
