// Stand-in for Aspose.Imaging (paid library, not available here): image loading and PNG saving, handed on to SkiaSharp.
using Aspose.Imaging.ImageOptions;
using SkiaSharp;

namespace Aspose.Imaging
{
    public sealed class Image : IDisposable
    {
        private readonly SKBitmap _bitmap;

        private Image(SKBitmap bitmap)
        {
            _bitmap = bitmap;
        }

        /// <summary>Decodes an image (PNG, JPEG, GIF, BMP, WebP, ICO, ...) from the stream.</summary>
        public static Image Load(Stream stream)
        {
            ArgumentNullException.ThrowIfNull(stream);
            var bitmap = SKBitmap.Decode(stream) ?? throw new InvalidDataException("The stream holds no image that can be decoded.");
            return new Image(bitmap);
        }

        public void Save(Stream stream, ImageOptionsBase options)
        {
            ArgumentNullException.ThrowIfNull(stream);
            if (options is not PngOptions)
            {
                throw new NotSupportedException("Only PNG saving is written.");
            }

            using var data = _bitmap.Encode(SKEncodedImageFormat.Png, 100) ?? throw new InvalidOperationException("The image could not be encoded as PNG.");
            data.SaveTo(stream);
        }

        public void Dispose()
        {
            _bitmap.Dispose();
        }
    }
}
