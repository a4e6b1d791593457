/*
 * Writes any XML-serializable settings object to a file and reads it back, building an
 * XmlSerializer for the generic type on every call.
 */
using System.IO;
using System.Xml.Serialization;

namespace IxbeNia.Properties
{
    /// <summary>
    /// Writes and reads a settings object as XML.
    /// </summary>
    public static class ConfigurationManager
    {
        public static void SaveConfig<T>(T config, string fileName)
        {
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                // StreamWriter creates or overwrites the file, and disposing it at the end of the
                // using block flushes the XML.
                new XmlSerializer(typeof(T)).Serialize(writer, config);
            }
        }

        public static T LoadConfig<T>(string fileName)
        {
            using (StreamReader reader = new StreamReader(fileName))
            {
                // If the file does not hold XML for the same T, Deserialize throws
                // InvalidOperationException.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
