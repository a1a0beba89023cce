namespace BelviLix.Plugins.Models
{
    /// <summary>
    /// The shape of the duct or bend a device is connected to.
    /// </summary>
    public enum DeviceShape
    {
        Circular,
        Rectangular,
        RectangularBend
    }
}
