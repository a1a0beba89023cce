/*
 * Device model that adds AutoCAD placement data to PluginDevice: a handle, a position, a
 * direction, a normal and a related handle. The constructor and the OnDeserializing callback share
 * InitializeProperties. As a result, both new and deserialized instances start from the same
 * defaults: the origin, an X direction, a Z normal and empty strings. In the shown code, only
 * Handle and RelatedAhusHandle carry DataMember. GetKnownTypes extends the base list, so the
 * serializer accepts this subtype.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Media.Media3D;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.Models.Ventilation;
using Autodesk.AutoCAD.ApplicationServices;
using System.Xml.Serialization;
using Autodesk.AutoCAD.EditorInput;

namespace BelviLix.Plugins.Models.Device
{
    [DataContract]
    [KnownType("GetKnownTypes")]
    public class BaseBelviLixDevice : PluginDevice
    {
        [DataMember]
        public string Handle { get; set; }

        public Point3D Position { get; set; }

        public Vector3D Direction { get; set; }

        public Vector3D Normal { get; set; }

        [XmlIgnore]
        public string CustomPartGeometry_ACAD_BlockName { get; set; }

        public string MagiPartType { get; set; }

        [DataMember]
        public string RelatedAhusHandle { get; set; }

        /// <summary>
        /// The KnownType attribute names this method. It hides the base method and returns the base
        /// list plus this type.
        /// </summary>
        public static new List<System.Type> GetKnownTypes()
        {
            List<System.Type> types = PluginDevice.GetKnownTypes();
            types.Add(typeof(BaseBelviLixDevice));
            return types;
        }

        public BaseBelviLixDevice()
        {
            InitializeProperties();
        }

        /// <summary>
        /// Only the Z value changes and X and Y are kept. For example, (5, 7, 0) with 3 becomes (5,
        /// 7, 3). The method always returns true.
        /// </summary>
        public bool SetHeightPosition(double newHeightPosition)
        {
            this.Position = new Point3D(this.Position.X, this.Position.Y, newHeightPosition);
            return true;
        }

        /// <summary>
        /// The data-contract serializer does not run constructors, so this callback supplies the
        /// defaults before the serialized members are applied.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializingMethod(StreamingContext context)
        {
            InitializeProperties();
        }

        private void InitializeProperties()
        {
            Handle = string.Empty;
            Position = new Point3D(0, 0, 0);
            Direction = new Vector3D(1, 0, 0);
            Normal = new Vector3D(0, 0, 1);
            SystemID = string.Empty;
            CustomPartGeometry_ACAD_BlockName = string.Empty;
            MagiPartType = string.Empty;
        }
    }
}
