// Stand-in for Aspose.Email (paid library, not available here): the library licence. No licence format can be checked here, so none is ever accepted.
namespace Aspose.Email
{
    public sealed class License
    {
        public void SetLicense(Stream stream)
        {
            string text;
            try
            {
                using var reader = new StreamReader(stream, leaveOpen: true);
                text = reader.ReadToEnd();
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException or ObjectDisposedException)
            {
                throw new InvalidDataException("The Aspose.Email licence is empty or unreadable.", ex);
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                throw new InvalidDataException("The Aspose.Email licence is empty or unreadable.");
            }

            throw new InvalidDataException("The Aspose.Email licence cannot be verified: no licence is set.");
        }
    }
}
