using System;
using System.Collections.Generic;
using System.Globalization;

namespace BelviLix.Plugins.Models.Ventilation
{
    /// <summary>
    /// An air device family as the product selection software writes it, with its variants and the
    /// variant the user selected.
    /// </summary>
    public class AirDevice
    {
        private const string CollarLengthParameter = "CL";

        public string ID { get; set; }

        public string Class { get; set; }

        public string DeviceType { get; set; }

        public string Manufacturer { get; set; }

        public string MarketAreas { get; set; }

        public string InstallationDefinition { get; set; }

        public short SizingMode { get; set; }

        public string GeometryModelID { get; set; }

        public AirDeviceDimData AirDeviceDimData { get; set; }

        public List<ProductCode> ProductCodes { get; set; }

        public List<MarketAreaWebLink> WebLinks { get; set; }

        public List<ProductDescription> Descriptions { get; set; }

        public List<AirDeviceVariant> Variants { get; set; }

        public int SelectedVariantIndex { get; set; }

        /// <summary>
        /// True when the product already exists in the product database under DatabasePath.
        /// </summary>
        public bool? DatabaseExistent { get; set; }

        public string DatabasePath { get; set; }

        public string QpdTempFileName { get; set; }

        public uint VariantSizeIndex { get; set; }

        public int GetSelectedVariantIndex()
        {
            return SelectedVariantIndex;
        }

        public string GetSelectedVariantId()
        {
            return Variants[SelectedVariantIndex].ID;
        }

        public void SetSelectedVariantId(string variantId)
        {
            Variants[SelectedVariantIndex].ID = variantId;
        }

        public string GetSelectedVariantUserCode()
        {
            return Variants[SelectedVariantIndex].UserCode;
        }

        public string GetSelectedVariantProductCodeAll()
        {
            return ProductCode.GetAll(Variants[SelectedVariantIndex].ProductCodes);
        }

        public string GetAirDeviceProductCodeAll()
        {
            return ProductCode.GetAll(ProductCodes);
        }

        /// <summary>
        /// The collar length in millimetres is the selected variant's "CL" model parameter; 0 when
        /// the model has no collar.
        /// </summary>
        public uint GetCollarLengthFromQmodelParams()
        {
            string collarLength;
            if (!ModelParameters.Parse(Variants[SelectedVariantIndex].GeometryModelParams).TryGetValue(CollarLengthParameter, out collarLength))
            {
                return 0;
            }

            return (uint)Math.Round(double.Parse(collarLength, CultureInfo.InvariantCulture));
        }
    }
}
