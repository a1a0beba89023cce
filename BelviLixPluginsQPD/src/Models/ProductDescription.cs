/*
 * A product description text together with its language.
 */
namespace BelviLix.Plugins.Models
{
    public class ProductDescription
    {
        public string Language { get; set; }

        public string Description { get; set; }
    }
}
