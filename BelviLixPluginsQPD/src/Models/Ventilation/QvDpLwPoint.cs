namespace BelviLix.Plugins.Models.Ventilation
{
    /// <summary>
    /// Sound power levels per octave band at one flow and pressure drop.
    /// </summary>
    public class QvDpLwPoint
    {
        public double Flow { get; set; }

        public double Dp { get; set; }

        public double Lw63 { get; set; }

        public double Lw125 { get; set; }

        public double Lw250 { get; set; }

        public double Lw500 { get; set; }

        public double Lw1000 { get; set; }

        public double Lw2000 { get; set; }

        public double Lw4000 { get; set; }

        public double Lw8000 { get; set; }
    }
}
