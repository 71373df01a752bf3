// Stand-in for Aspose.Imaging (paid library, not available here): image loading and PNG saving.
using Aspose.Imaging.ImageOptions;

namespace Aspose.Imaging
{
    public sealed class Image : IDisposable
    {
        public static Image Load(Stream stream)
        {
            throw new NotSupportedException("Image loading is not written yet.");
        }

        public void Save(Stream stream, ImageOptionsBase options)
        {
            throw new NotSupportedException("Image saving is not written yet.");
        }

        public void Dispose()
        {
        }
    }
}
