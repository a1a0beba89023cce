/*
 * Holds an air handling unit connection's id and the id of the system it belongs to.
 */
using System.Windows.Media.Media3D;

namespace BelviLix.Plugins.Models.AHU
{
    public class AhuConnection
    {
        public AhuConnection(string id, string systemType, string systemID, double airFlow_ls, double pressureDrop_Pa,
            Point3D position, Vector3D direction, Vector3D normal, string connectionType)
        {
            ID = id;
            SystemID = systemID;
        }

        public string ID { get; set; }

        public string SystemID { get; set; }
    }
}
