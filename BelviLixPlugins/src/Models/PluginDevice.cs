using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BelviLix.Plugins.Models
{
    /// <summary>
    /// A device that the product selection software sizes and the platform installs.
    /// </summary>
    [DataContract]
    public class PluginDevice
    {
        public PluginDevice()
        {
            Properties = new DeviceProperties();
        }

        [DataMember]
        public CustomerData CustomerData { get; set; }

        [DataMember]
        public DeviceProperties Properties { get; set; }

        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string SystemID { get; set; }

        [DataMember]
        public string ClassName { get; set; }

        [DataMember]
        public string FamilyKey { get; set; }

        [DataMember]
        public string UserCode { get; set; }

        [DataMember]
        public string DatabaseFileName { get; set; }

        /// <summary>
        /// The device types that a device project may hold.
        /// </summary>
        public static List<Type> GetKnownTypes()
        {
            return new List<Type> { typeof(PluginDevice) };
        }

        /// <summary>
        /// A device without a platform has nothing to install.
        /// </summary>
        public virtual bool Install()
        {
            return false;
        }

        public virtual string GetPlatform()
        {
            return string.Empty;
        }

        public virtual string GetPlatformVersion()
        {
            return string.Empty;
        }
    }
}
