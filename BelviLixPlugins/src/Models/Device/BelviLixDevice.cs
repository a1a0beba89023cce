/*
 * Concrete AutoCAD device. Install registers the device in the BelviLix project from its temp
 * database file, then runs the BelviLix command in the active drawing with the family key and user
 * code as input. The platform is reported as AutoCAD, with the running host's major.minor version.
 * MagiPartType is derived from the customer name when customer data is present.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace BelviLix.Plugins.Models.Device
{
    [DataContract]
    [KnownType("GetKnownTypes")]
    public class BelviLixDevice : BaseBelviLixDevice
    {
        /// <summary>
        /// Registration comes first, then the drawing command with its two inputs, then a
        /// completion message. The method always returns true.
        /// </summary>
        public override bool Install()
        {
            MagiComUtils.GetMagiComUtilsInstance().AddDeviceToBelviLixProject(CustomerData.GetApplicationTempFilePath(DatabaseFileName), ClassName, UserCode, FamilyKey, ID);
            var editor = Application.DocumentManager.MdiActiveDocument.Editor;
            editor.Command("_MAGISILX", FamilyKey, UserCode);
            editor.WriteMessage("\n" + Name + " device installation has finished.");
            return true;
        }

        public override string GetPlatform()
        {
            return "AutoCAD";
        }

        public override string GetPlatformVersion()
        {
            // For example, a host version of 24.3 gives "24.3".
            return string.Format("{0}.{1}", Application.Version.Major, Application.Version.Minor);
        }

        /// <summary>
        /// The base constructor first runs its own private defaults, which leave MagiPartType
        /// empty. This call then replaces that empty value.
        /// </summary>
        public BelviLixDevice()
            : base()
        {
            InitializeProperties();
        }

        public static new List<System.Type> GetKnownTypes()
        {
            List<System.Type> types = BaseBelviLixDevice.GetKnownTypes();
            types.Add(typeof(BelviLixDevice));
            return types;
        }

        public void InitializeProperties()
        {
            // For example, a customer named "X" gives "X device". Without customer data, the fixed
            // default is used.
            if (CustomerData != null)
            {
                MagiPartType = string.Format("{0} device", CustomerData.Customer);
            }
            else
            {
                MagiPartType = "BelviLix Device";
            }
        }

        /// <summary>
        /// This runs alongside the base class's own OnDeserializing callback, so the part type gets
        /// a value even if no serialized data sets it.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializingMethod(StreamingContext context)
        {
            InitializeProperties();
        }
    }
}
