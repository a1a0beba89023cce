namespace BelviLix.Plugins.Models.Ventilation
{
    /// <summary>
    /// Inserts air devices into the platform's project.
    /// </summary>
    public abstract class VentilationService
    {
        /// <summary>
        /// Returns the selected variant's product code, or null when the device was not inserted.
        /// </summary>
        public abstract string InsertAirDevice(AirDevice airDevice);
    }
}
