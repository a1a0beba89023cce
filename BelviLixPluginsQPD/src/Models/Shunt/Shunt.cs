/*
 * Holds one shunt unit's identifiers, descriptions, market data and geometry model reference, with
 * its primary and secondary circuits and its two valves as child objects. The constructor creates
 * every child, so a new shunt starts with no null circuit or valve, though the setters can still
 * replace them with null. The helper methods derive values on demand: the secondary temperature
 * difference, the product id and product code cut to a length, and the geometry model parameters
 * parsed into a dictionary through ModelParameters.
 */
using System.Collections.Generic;
using System.Globalization;

namespace BelviLix.Plugins.Models.Shunt
{
    /// <summary>
    /// A heating shunt unit as the product selection software sizes it; also stored as XML in the
    /// unit's xrecord.
    /// </summary>
    public class Shunt
    {
        public enum DeltaTMode
        {
            SecCircuitDeltaT
        }

        public Shunt()
        {
            PrimCircuit = new PrimaryCircuit();
            SecCircuit = new SecondaryCircuit();
            CValve = new ControlValve();
            BValve = new BalancingValve();
        }

        public string Handle { get; set; }

        public string ProductID { get; set; }

        public string ProductCode { get; set; }

        public string UserCode { get; set; }

        public string Manufacturer { get; set; }

        public string DescriptionGBR { get; set; }

        public string DescriptionSWE { get; set; }

        public string MarketArea { get; set; }

        public string ProductURL { get; set; }

        public short SizingMode { get; set; }

        public string QModelID { get; set; }

        public string QModelParams { get; set; }

        public string QpdFileName { get; set; }

        public PrimaryCircuit PrimCircuit { get; set; }

        public SecondaryCircuit SecCircuit { get; set; }

        public ControlValve CValve { get; set; }

        public BalancingValve BValve { get; set; }

        /// <summary>
        /// Secondary supply temperature less return temperature, e.g. 60 and 40 give 20.
        /// </summary>
        public double DeltaT()
        {
            // A null temperature throws ArgumentNullException, and text that is not a number
            // throws FormatException.
            return double.Parse(SecCircuit.TempSupply, CultureInfo.InvariantCulture) - double.Parse(SecCircuit.TempReturn, CultureInfo.InvariantCulture);
        }

        public string LengthLimitedProductID(int maxLength)
        {
            return LengthLimited(ProductID, maxLength);
        }

        public string LengthLimitedProductCode(int maxLength)
        {
            return LengthLimited(ProductCode, maxLength);
        }

        /// <summary>
        /// A null QModelParams gives an empty dictionary.
        /// </summary>
        public Dictionary<string, string> CreateQModelParamsDictionary()
        {
            return ModelParameters.Parse(QModelParams);
        }

        private static string LengthLimited(string text, int maxLength)
        {
            // For example, "ABC123" with maxLength 3 gives "ABC", while text of 3 or fewer
            // characters is returned as is. A null text throws, and a negative maxLength makes
            // Substring throw.
            return text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }
}
