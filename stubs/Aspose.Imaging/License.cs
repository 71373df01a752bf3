// Stand-in for Aspose.Imaging (paid library, not available here): the library licence.
namespace Aspose.Imaging
{
    public sealed class License
    {
        public void SetLicense(Stream stream)
        {
            throw new NotSupportedException("Licence loading is not written yet.");
        }
    }
}
