// Stand-in for the maker's test sequencer (Sequencer.Data): one device under test, with its
// sensor, the station's settings and the test items it runs.
using System;
using System.Collections.Generic;
using ProdTestLibNet.Enums;
using Sequencer.Data.Interface;
using Sequencer.Enums;
using SensorApiNet.Enums;
using SensorApiNet.Model.Interface;
using SensorApiNet.Structs;
using TestsModule.Interface;

namespace Sequencer.Data.Interface
{
    public interface IConnectedDevice
    {
        ISensorApi Sensor { get; }
        string SerialNumber { get; }
        IFpcProductConfiguration ProductConfiguration { get; }
        UniqueModuleIdSetting UniqueModuleIdSetting { get; }
        LogFileSavingSetting LogFileSavingSetting { get; }
        Dictionary<SequenceType, ITestItems> SequenceControlTests { get; }
        bool Opened { get; set; }
        /// <summary>
        /// The id the sensor reports, read when it is opened.
        /// </summary>
        string UniqueModuleId { get; }
        /// <summary>
        /// The id the operator entered or scanned.
        /// </summary>
        string IdUserInput { get; set; }
        void Open();
        /// <summary>
        /// Makes a running sequencer stop with OperationCanceledException.
        /// </summary>
        void Cancel();
        void ClearCancel();
        void ThrowIfCancelled();
    }
}

namespace Sequencer.Data
{
    public class ConnectedDevice : IConnectedDevice
    {
        private volatile bool _cancelled;

        public ConnectedDevice(ISensorApi sensor, string serialNumber, DravolixDeviceType type,
            IFpcProductConfiguration productConfiguration, ProductionMode productionMode,
            UniqueModuleIdSetting uniqueModuleIdSetting, LogFileSavingSetting logFileSavingSetting,
            fpc_test_level_t testLevel, HalGpioSetup_t gpioSetup,
            Dictionary<SequenceType, ITestItems> sequenceControlTests, string fixtureControlDllPath)
        {
            Sensor = sensor;
            SerialNumber = serialNumber;
            ProductConfiguration = productConfiguration;
            UniqueModuleIdSetting = uniqueModuleIdSetting;
            LogFileSavingSetting = logFileSavingSetting;
            SequenceControlTests = sequenceControlTests;
        }

        public ISensorApi Sensor { get; }
        public string SerialNumber { get; }
        public IFpcProductConfiguration ProductConfiguration { get; }
        public UniqueModuleIdSetting UniqueModuleIdSetting { get; }
        public LogFileSavingSetting LogFileSavingSetting { get; }
        public Dictionary<SequenceType, ITestItems> SequenceControlTests { get; }
        public bool Opened { get; set; }
        public string UniqueModuleId { get; private set; }
        public string IdUserInput { get; set; }

        public void Open()
        {
            Sensor.Open(SerialNumber);
            Opened = true;
            UniqueModuleId = Sensor.ReadModuleId();
        }

        public void Cancel()
        {
            _cancelled = true;
        }

        public void ClearCancel()
        {
            _cancelled = false;
        }

        public void ThrowIfCancelled()
        {
            if (_cancelled)
                throw new OperationCanceledException($"The test of {SerialNumber} was cancelled.");
        }
    }
}
