/*
 * Holds the settings written to and read from Settings.xml: the link type, the baud rate as an int
 * and the port name. The base class names the XML root "Settings". Its Clone makes a deep copy by
 * serializing the object to XML in memory and reading it back.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using IxbeNia.Ports;

namespace IxbeNia.Properties
{
    [Serializable]
    public class Configuration : ConfigurationBase
    {
        public const string ConfigurationFileName = "Settings.xml";
        private ComPortBaud _portBaud;
        private int _baudRate;
        private string _portName;

        public ComPortBaud PortBaud
        {
            get => _portBaud;
            set => _portBaud = value;
        }

        public int BaudRate
        {
            get => _baudRate;
            set => _baudRate = value;

        }

        public string PortName
        {
            get => _portName;
            set => _portName = value;
        }
    }

    [Serializable]
    [XmlRoot("Settings")]
    public class ConfigurationBase : ICloneable
    {
        /// <summary>
        /// Serializes with the runtime type, so derived settings are copied too. Only members that
        /// XmlSerializer handles, such as public read-write properties, survive the copy.
        /// </summary>
        public object Clone()
        {
            MemoryStream m = new MemoryStream();
            XmlSerializer xs = new XmlSerializer(this.GetType());
            xs.Serialize(m, this);
            m.Position = 0;
            object o = xs.Deserialize(m);
            m.Close();
            return o;
        }
    }
}
