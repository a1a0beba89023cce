namespace BelviLix.Plugins.Models.Shunt
{
    public class ControlValve
    {
        /// <summary>
        /// 1 adjustable control valve, 2 pressure independent control valve, any other value a
        /// control valve with a balancing valve.
        /// </summary>
        public int Type { get; set; }

        public short Position { get; set; }

        public double KV { get; set; }

        public double KVSMin { get; set; }

        public double KVSMax { get; set; }

        public int DPMin_Pa { get; set; }

        public int DPMax_Pa { get; set; }
    }
}
