/*
 * Immutable snapshot of everything a test run needs: devices, product configuration,
 * identification and log file settings, test level, GPIO setup, production mode, sequence file
 * names, the fixture control DLL path and the selected sequence. It is the result type of the
 * station setup view model's CreateStationConfigurationAsync.
 */
using System.Collections.Generic;
using Sequencer.Enums;
using SensorApiNet;
using SensorApiNet.Structs;
using TestsModule.Interface;
using ProdTestLibNet.Enums;
namespace ModuleTestTool.Data
{
    public class StationConfiguration
    {
        /// <summary>
        /// Stores the caller's list by reference, so later changes to that list show through this
        /// property.
        /// </summary>
        public List<FpcDeviceManaged> DevicesToUse { get; }
        public IFpcProductConfiguration ProductConfiguration { get; }
        public IdentificationConfiguration IdentificationConfiguration { get; }
        public LogFileConfiguration LogFileConfiguration { get; }
        public ProductionMode ProductionMode { get; }

        /// <summary>
        /// These two file names are the only settable properties; every other value is fixed by the
        /// constructor.
        /// </summary>
        public string SequenceFileName { get; set; }
        public string SequenceControlFileName { get; set; }
        /// <summary>
        /// This is HalGpioSetup_t, a different type from the XML-backed GpioConfiguration class.
        /// </summary>
        public HalGpioSetup_t GpioConfiguration { get; }
        public string FixtureControlDllPath { get; }
        public string SelectedSequence { get; }
        public fpc_test_level_t TestLevel { get; }

        /// <summary>
        /// Assigns every argument unchanged, with no null or range checks, so null values are
        /// stored as given.
        /// </summary>
        public StationConfiguration(List<FpcDeviceManaged> devicesToUse,
            IFpcProductConfiguration productConfiguration,
            IdentificationConfiguration identificationConfiguration,
            LogFileConfiguration logFileConfiguration,
            fpc_test_level_t testLevel,
            HalGpioSetup_t gpioConfiguration,
            ProductionMode productionMode,
            string sequenceFileName,
            string sequenceControlFileName,
            string fixtureControlDllPath,
            string selectedSequence)
        {
            DevicesToUse = devicesToUse;
            ProductConfiguration = productConfiguration;
            IdentificationConfiguration = identificationConfiguration;
            LogFileConfiguration = logFileConfiguration;
            TestLevel = testLevel;
            ProductionMode = productionMode;
            GpioConfiguration = gpioConfiguration;
            SequenceFileName = sequenceFileName;
            SequenceControlFileName = sequenceControlFileName;
            FixtureControlDllPath = fixtureControlDllPath;
            SelectedSequence = selectedSequence;
        }
    }
}
