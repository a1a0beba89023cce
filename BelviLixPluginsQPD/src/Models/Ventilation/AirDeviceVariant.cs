/*
 * One variant of an air device family: its id, user code, airflow, geometry parameters, product
 * codes, pressure drop reference point and sound data.
 */
using System.Collections.Generic;

namespace BelviLix.Plugins.Models.Ventilation
{
    public class AirDeviceVariant
    {
        public string ID { get; set; }

        public string UserCode { get; set; }

        public double AirFlow { get; set; }

        /// <summary>
        /// In NAME=value form. The "CL" entry is rounded to the collar length, so "39.6" gives 40.
        /// </summary>
        public string GeometryModelParams { get; set; }

        public List<ProductCode> ProductCodes { get; set; }

        /// <summary>
        /// Null when the variant has the family's dimension data.
        /// </summary>
        public AirDeviceDimData AirDeviceDimData { get; set; }

        public DpCurve DpCurve { get; set; }

        public List<QvDpLwPoint> SoundGeneration { get; set; }
    }
}
