/*
 * Pairs a market area with a web link, both as plain strings.
 */
namespace BelviLix.Plugins.Models
{
    public class MarketAreaWebLink
    {
        public string MarketArea { get; set; }

        public string WebLink { get; set; }
    }
}
