namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    /// <summary>
    /// A system of the BelviLix project, such as a heating system.
    /// </summary>
    public class BelviLixProjectSystem
    {
        public string ID { get; set; }

        public string Name { get; set; }
    }
}
