/*
 * Outcome of a plug-in action: completed or cancelled.
 */
namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    public enum AcadPluginReturnValue
    {
        OK,
        Cancelled
    }
}
