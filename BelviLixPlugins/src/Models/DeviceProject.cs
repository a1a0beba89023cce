/*
 * Data contract holding the devices exchanged with the product selection software.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BelviLix.Plugins.Models
{
    [DataContract]
    public class DeviceProject
    {
        public DeviceProject()
        {
            // New projects start with an empty list.
            Devices = new List<PluginDevice>();
        }

        [DataMember]
        public List<PluginDevice> Devices { get; set; }
    }
}
