/*
 * Holds a user's profile data with separate client and server timestamps and a thumbnail image.
 */
namespace Common
{
	public class ProfileModel
    {
        public string Email { get; set; }
        public long ClientTimestamp { get; set; }
        public long ServerTimestamp { get; set; }
        public string Name { get; set; }
        public byte[] Thumbnail { get; set; }
    }
}
