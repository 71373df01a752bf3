// Stand-in for Aspose.Email (paid library, not available here): the library licence.
namespace Aspose.Email
{
    public sealed class License
    {
        public void SetLicense(Stream stream)
        {
            throw new NotSupportedException("Licence loading is not written yet.");
        }
    }
}
