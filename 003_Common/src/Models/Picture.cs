namespace Common.Models
{
    /// <summary>
    /// A gallery picture or a smiley; smileys of a paid set have ToBePaid set.
    /// </summary>
    public class Picture
    {
        public Picture(string path)
        {
            Path = path;
        }

        public Picture(string path, bool toBePaid, string setId) : this(path)
        {
            ToBePaid = toBePaid;
            SetId = setId;
        }

        public string Path { get; private set; }

        public bool ToBePaid { get; private set; }

        public bool Purchased { get; set; }

        public string SetId { get; private set; }
    }
}
