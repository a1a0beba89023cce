/*
 * Selection prompt outcome: picked, cancelled, or any other status.
 */
namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    public enum SelectObjectsRetVal
    {
        OK,
        Cancelled,
        Error
    }
}
