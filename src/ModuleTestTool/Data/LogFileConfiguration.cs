/*
 * XML-serialized holder for one LogFileSavingSetting child element.
 */
using Sequencer.Enums;
using Sequencer.Models.Interface;
using System.Xml.Serialization;

namespace ModuleTestTool.Data
{
    public class LogFileConfiguration
    {
        [XmlElement("LogFileSavingSetting")]
        public LogFileSavingSetting LogFileSavingSetting { get; set; }
    }
}
