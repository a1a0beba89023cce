/*
 * Dimension and operating-range data of an air device, which a family carries and a variant may
 * carry in its place. The copy constructor copies all seven values. They are all value types, so
 * the copy changes independently of its source.
 */
namespace BelviLix.Plugins.Models.Ventilation
{
    public class AirDeviceDimData
    {
        public AirDeviceDimData()
        {
        }

        /// <summary>
        /// A null other throws NullReferenceException.
        /// </summary>
        public AirDeviceDimData(AirDeviceDimData other)
        {
            Function = other.Function;
            D1 = other.D1;
            D2 = other.D2;
            FlowMin = other.FlowMin;
            FlowMax = other.FlowMax;
            DpMin = other.DpMin;
            DpMax = other.DpMax;
        }

        public int Function { get; set; }

        public double D1 { get; set; }

        public double D2 { get; set; }

        public double FlowMin { get; set; }

        public double FlowMax { get; set; }

        public double DpMin { get; set; }

        public double DpMax { get; set; }
    }
}
