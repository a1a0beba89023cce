namespace BelviLix.Plugins.Models.Ventilation
{
    /// <summary>
    /// The reference point of flow and pressure drop of a variant.
    /// </summary>
    public class DpCurve
    {
        public double FlowRef { get; set; }

        public double DpRef { get; set; }
    }
}
