/*
 * Read-only record of a game's meta or tier-list site; the constructor sets all three values, and
 * the setters are private.
 */
namespace ElneTo.Common
{
    /// <summary>A meta/tier-list site for a game.</summary>
    public class MetaSite
    {
        public MetaSite(string name, string url, string description)
        {
            Name = name;
            Url = url;
            Description = description;
        }

        public string Name { get; private set; }
        public string Url { get; private set; }
        public string Description { get; private set; }
    }
}
