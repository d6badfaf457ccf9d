using System.Collections.Generic;
using System.Xml.Serialization;

namespace ModuleTestTool.Data
{
    /// <summary>
    /// One production test configuration plus the fixture control DLL it needs.
    /// </summary>
    [System.Serializable]
    public class ControlSequence
    {
        /// <summary>
        /// Name of the production test configuration
        /// </summary>
        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Path to the main test configuration .xml file
        /// </summary>
        [XmlAttribute("Path")]
        public string Path { get; set; }

        /// <summary>
        /// Path to the .dll used to control the fixture
        /// </summary>
        [XmlAttribute("FixtureControlDllPath")]
        public string FixtureControlDllPath { get; set; }
    }

    /// <summary>
    /// Contains list of ControlSequence
    /// </summary>
    [System.Serializable]
    public class ControlSequenceWrapper
    {
        /// <summary>
        /// Serialized as repeated ControlSequence elements under ControlSequences.
        /// </summary>
        [XmlElement("ControlSequence")]
        public List<ControlSequence> Items { get; set; }

        /// <summary>
        /// Stored as an attribute of the ControlSequences element.
        /// </summary>
        [XmlAttribute("SelectedSequence")]
        public string SelectedSequence { get; set; }
    }
}
