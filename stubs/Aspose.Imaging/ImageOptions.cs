// Stand-in for Aspose.Imaging (paid library, not available here): image save options.
namespace Aspose.Imaging.ImageOptions
{
    public abstract class ImageOptionsBase
    {
    }

    public sealed class PngOptions : ImageOptionsBase
    {
    }
}
