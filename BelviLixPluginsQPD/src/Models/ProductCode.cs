using System.Collections.Generic;

namespace BelviLix.Plugins.Models
{
    /// <summary>
    /// A product code for one market area; "ALL" is the code valid in every area.
    /// </summary>
    public class ProductCode
    {
        public string Area { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Returns the "ALL" code of the list, or null when it has none.
        /// </summary>
        public static string GetAll(List<ProductCode> productCodes)
        {
            ProductCode productCode = productCodes?.Find(code => code.Area == "ALL");
            return productCode?.Value;
        }
    }
}
