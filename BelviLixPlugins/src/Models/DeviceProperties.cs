/*
 * A serializable list of named device values, with set-or-add by name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BelviLix.Plugins.Models
{
    /// <summary>
    /// A device's named values, such as "Width_mm".
    /// </summary>
    [CollectionDataContract(ItemName = "Property")]
    public class DeviceProperties : List<DeviceProperty>
    {
        /// <summary>
        /// Overwrites the value of the first property whose name matches exactly, or appends a new
        /// one; setting "Width_mm" to 400 and then 500 leaves one entry holding 500.
        /// </summary>
        public void SetPropertyValue(string name, object value)
        {
            DeviceProperty property = Find(item => item.Name == name);
            if (property == null)
            {
                Add(new DeviceProperty { Name = name, Value = value });
            }
            else
            {
                property.Value = value;
            }
        }
    }

    [DataContract]
    public class DeviceProperty
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public object Value { get; set; }
    }
}
