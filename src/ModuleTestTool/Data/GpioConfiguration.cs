using System.Xml.Serialization;

namespace ModuleTestTool.Data
{
    /* This can be added to a config file when needed.
     *
        <?xml version="1.0" encoding="utf-8"?>
        <TestStationConfigurationSettings xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema">
            <GpioConfiguration>
            <Gpio0>
                <Enabled>false</Enabled>
                <Direction>Out</Direction>
            </Gpio0>
            <Gpio1>
                <Enabled>false</Enabled>
                <Direction>Out</Direction>
            </Gpio1>
            <Gpio2>
                <Enabled>false</Enabled>
                <Direction>Out</Direction>
            </Gpio2>
            <Gpio3>
                <Enabled>false</Enabled>
                <Direction>Out</Direction>
            </Gpio3>
            <Gpio4>
                <Enabled>false</Enabled>
                <Direction>Out</Direction>
            </Gpio4>
            <Gpio5>
                <Enabled>false</Enabled>
                <Direction>Out</Direction>
            </Gpio5>
        </GpioConfiguration>
        </TestStationConfigurationSettings>
    */

    [System.Serializable]
    public class GpioConfiguration
    {
        /// <summary>
        /// Each of the six GPIOs is optional in the file; a missing element leaves its property
        /// null.
        /// </summary>
        [XmlElement("Gpio0")]
        public GpioValues Gpio0 { get; set; }
        [XmlElement("Gpio1")]
        public GpioValues Gpio1 { get; set; }
        [XmlElement("Gpio2")]
        public GpioValues Gpio2 { get; set; }
        [XmlElement("Gpio3")]
        public GpioValues Gpio3 { get; set; }
        [XmlElement("Gpio4")]
        public GpioValues Gpio4 { get; set; }
        [XmlElement("Gpio5")]
        public GpioValues Gpio5 { get; set; }
    }

    /// <summary>
    /// Settings for one GPIO pin.
    /// </summary>
    [System.Serializable]
    public class GpioValues
    {
        [XmlElement("Enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// Kept as free text, so the XML reader accepts any value here; the commented example above
        /// uses "Out".
        /// </summary>
        [XmlElement("Direction")]
        public string Direction { get; set; }
    }
}
