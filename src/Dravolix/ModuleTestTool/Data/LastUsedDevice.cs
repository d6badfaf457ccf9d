/*
 * XML-serializable list of remembered device serial numbers, each stored as a repeated
 * LastUsedDevice element holding a Serial child.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dravolix.ModuleTestTool.Data
{
    [System.Serializable]
    public class LastUsedDevice
    {
       [XmlElement("Serial")]
        public string Serial { get; set; }
    }

    [System.Serializable]
    public class LastUsedDeviceWrapper
    {
        [XmlElement("LastUsedDevice")]
        public List<LastUsedDevice> Items { get; set; }
    }
}
