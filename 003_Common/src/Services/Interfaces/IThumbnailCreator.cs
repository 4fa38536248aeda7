using System.IO;
using System.Threading.Tasks;

namespace Common.Services.Interfaces
{
    /// <summary>
    /// maxSize is unsigned, so a negative bound cannot be passed.
    /// </summary>
    public interface IThumbnailCreator
    {
        /// <summary>
        /// Creates a thumbnail for the given source bitmap. The resulting thumbnail will fit inside a square of maxSize
        /// while retaining its aspect ratio. The caller is responsible of disposing the resulting thumbnail image
        /// and the source bitmap.
        /// </summary>
        /// <param name="sourceStream">Source bitmap.</param>
        /// <param name="maxSize">Maximum size of produced thumb.</param>
        /// <returns>A thumbnail of the source bitmap.</returns>
        Task<Stream> GetThumbnail(Stream sourceStream, uint maxSize);

        /// <summary>
        /// Apply exif-based rotations.
        /// </summary>
        /// <param name="sourceStream">Source bitmap</param>
        /// <param name="outputStream">Destination where to write the result</param>
        void ApplyExifOrientation(Stream sourceStream, Stream outputStream);
    }
}
