/*
 * Concrete XML-serialized station configuration under the root element
 * TestStationConfigurationSettings. The configuration handler reads this type from its file, falls
 * back to a default instance of it, and casts the interface to it before encoding. Each property
 * maps to a child element named by its attribute.
 */
using Dravolix.ModuleTestTool.Data;
using Sequencer.Models.Implementations;
using Sequencer.Models.Interface;
using System;
using System.Xml.Serialization;
using Dravolix.ModuleTestTool.Data.Interface;
using ProdTestLibNet.Enums;

namespace ModuleTestTool.Data
{
    [XmlRoot("TestStationConfigurationSettings")]
    [Serializable]
    public class TestStationConfiguration : ITestStationConfiguration
    {
        [XmlElement("Identification")]
        public IdentificationConfiguration Identification { get; set; }

        [XmlElement("LogFileConfiguration")]
        public LogFileConfiguration LogFileConfiguration { get; set; }

        [XmlElement("GpioConfiguration")]
        public GpioConfiguration GpioConfiguration { get; set; }

        [XmlElement("ControlSequences")]
        public ControlSequenceWrapper ControlSequences { get; set; }

        [XmlElement("TestReportFolder")]
        public string TestReportFolder { get; set; }

        /// <summary>
        /// XmlSerializer writes enum values by member name, so the file holds the name, not the
        /// number.
        /// </summary>
        [XmlElement("TestLevel")]
        public fpc_test_level_t TestLevel { get; set; }
        
        [XmlElement("LastUsedSequence")]
        public string LastUsedSequence { get; set; }

        [XmlElement("LastUsedProduct")]
        public string LastUsedProduct { get; set; }

        [XmlElement("LastUsedDevices")]
        public LastUsedDeviceWrapper LastUsedDevices { get; set; }

        /// <summary>
        /// Written as true or false; the handler's default instance sets it to true.
        /// </summary>
        [XmlElement("ShowStationConfigurationOnStartup")]
        public bool ShowStationConfigurationOnStartup { get; set; }

        /// <summary>
        /// Written by member name, for example Normal or Engineering.
        /// </summary>
        [XmlElement("LogViewMode")]
        public LogViewModes LogViewMode { get; set; }
    }
}
