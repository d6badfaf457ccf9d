/*
 * XML-serialized identification settings, holding a unique module id setting and a user input
 * filter string as child elements.
 */
using Sequencer.Enums;
using Sequencer.Models.Interface;
using System.Xml.Serialization;

namespace ModuleTestTool.Data
{
    public class IdentificationConfiguration
    {
        [XmlElement("UniqueModuleIdSetting")]
        public UniqueModuleIdSetting UniqueModuleIdSetting { get; set; }

        [XmlElement("UserInputFilter")]
        public string UserInputFilter { get; set; }
    }
}
