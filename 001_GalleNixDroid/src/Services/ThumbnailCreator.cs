using System;
using System.IO;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Media;
using Common.Services.Interfaces;

namespace GalleNix.Droid.Services
{
    /// <summary>
    /// Scales pictures down into a maxSize square, keeping the aspect ratio, and turns them upright by their EXIF
    /// orientation. Pictures with transparency stay PNG, the others become JPEG.
    /// </summary>
    public class ThumbnailCreator : IThumbnailCreator
    {
        public async Task<Stream> GetThumbnail(Stream sourceStream, uint maxSize)
        {
            using (var source = await BitmapFactory.DecodeStreamAsync(sourceStream))
            {
                // Never scaled up: a picture already inside maxSize keeps its size.
                var scale = Math.Min(1f, (float)maxSize / Math.Max(source.Width, source.Height));
                using (var thumbnail = Bitmap.CreateScaledBitmap(source, Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)), true))
                {
                    var result = new MemoryStream();
                    await thumbnail.CompressAsync(source.HasAlpha ? Bitmap.CompressFormat.Png : Bitmap.CompressFormat.Jpeg, 90, result);
                    result.Position = 0;
                    return result;
                }
            }
        }

        public void ApplyExifOrientation(Stream sourceStream, Stream outputStream)
        {
            sourceStream.Position = 0;
            // EXIF orientation codes: 3 is 180 degrees, 6 is 90, 8 is 270; anything else is left as it is.
            float degrees;
            switch (new ExifInterface(sourceStream).GetAttributeInt(ExifInterface.TagOrientation, 1))
            {
                case 3:
                    degrees = 180;
                    break;
                case 6:
                    degrees = 90;
                    break;
                case 8:
                    degrees = 270;
                    break;
                default:
                    return;
            }
            outputStream.Position = 0;
            using (var image = BitmapFactory.DecodeStream(outputStream))
            {
                var matrix = new Matrix();
                matrix.PostRotate(degrees);
                using (var rotated = Bitmap.CreateBitmap(image, 0, 0, image.Width, image.Height, matrix, true))
                {
                    outputStream.Position = 0;
                    outputStream.SetLength(0);
                    rotated.Compress(Bitmap.CompressFormat.Jpeg, 90, outputStream);
                }
            }
        }
    }
}
