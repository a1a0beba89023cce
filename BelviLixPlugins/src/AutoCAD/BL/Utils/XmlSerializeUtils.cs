/*
 * Round-trips an object through XML text with XmlSerializer for type T; the plug-in uses it to
 * exchange shunt units as files.
 */
using System.IO;
using System.Xml.Serialization;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    public static class XmlSerializeUtils
    {
        public static string SerializeObject<T>(T value)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T DeserializeObject<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                // Malformed XML or a mismatched root element throws.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
