/*
 * A name and value pair stored by SQLite, keyed by its unique name.
 */
using SQLite;

namespace Common.Models
{
    public class Setting
    {
        [PrimaryKey]
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
