/*
 * Holds a balancing valve's minimum and maximum KV values as doubles.
 */
namespace BelviLix.Plugins.Models.Shunt
{
    public class BalancingValve
    {
        public double KVMin { get; set; }

        public double KVMax { get; set; }
    }
}
