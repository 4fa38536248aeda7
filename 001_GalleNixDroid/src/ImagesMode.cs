/*
 * Chooses whether an image list shows images or smileys.
 */
namespace GalleNix.Droid
{
    public enum ImagesMode
    {
        Images, Smileys
    }
}
