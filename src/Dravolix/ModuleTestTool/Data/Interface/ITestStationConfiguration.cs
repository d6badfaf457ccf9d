/*
 * Defines the persisted test station settings on top of the sequencer configuration:
 * identification, log file, GPIO, control sequences, last-used selections, a startup flag and a
 * log view mode.
 */
using ModuleTestTool.Data;
using Sequencer.Models.Interface;
using System.Xml.Serialization;

namespace Dravolix.ModuleTestTool.Data.Interface
{
    /// <summary>
    /// Normal is the mode the configuration handler uses when it falls back to default settings.
    /// </summary>
    public enum LogViewModes
    {
        Normal,
        Engineering,
    }
    
    public interface ITestStationConfiguration: ISequencerConfiguration
    {
        IdentificationConfiguration Identification { get; }
        LogFileConfiguration LogFileConfiguration { get; }
        GpioConfiguration GpioConfiguration { get; }
        ControlSequenceWrapper ControlSequences { get; set; }
        string LastUsedSequence { get; set; }
        string LastUsedProduct { get; set; }
        LastUsedDeviceWrapper LastUsedDevices { get; set; }
        bool ShowStationConfigurationOnStartup { get; set; }
        LogViewModes LogViewMode { get; set; }
    }
}
