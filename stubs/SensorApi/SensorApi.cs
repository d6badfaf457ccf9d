// Stand-in for the maker's sensor API (SensorApiNet.Model): opens a listed stand-in sensor and
// reads its module id, readings and frames.
using System.Collections.Generic;
using System.Linq;
using Logger;
using SensorApiNet.Data;
using SensorApiNet.Exception;
using SensorApiNet.Interface;
using SensorApiNet.Model.Interface;

namespace SensorApiNet.Model.Interface
{
    public interface ISensorApi
    {
        void Open(string serialNumber);
        void Close();
        string ReadModuleId();
        int[] ReadValues(string testName);
        StandInFrame CaptureFrame(string testName);
    }

    public interface ICompanionChipConverter
    {
    }

    public interface ISensorApiExceptionInterpreter
    {
        ErrorInformation CreateErrorInformation(SensorApiException exception);
    }
}

namespace SensorApiNet.Model
{
    public class CompanionChipConverter : ICompanionChipConverter
    {
    }

    public class SensorApi : ISensorApi
    {
        /// <summary>
        /// A port is opened by one SensorApi at a time, as a serial port is.
        /// </summary>
        private static readonly HashSet<string> OpenPorts = new HashSet<string>();

        private readonly ISensorApiNative _native;
        private readonly ILog _log;
        private StandInSensor _sensor;

        public SensorApi(ISensorApiNative native, ICompanionChipConverter companionChipConverter, ILog log)
        {
            _native = native;
            _log = log;
        }

        public void Open(string serialNumber)
        {
            var sensor = _native.GetSensors().FirstOrDefault(candidate => candidate.Serial == serialNumber);
            if (sensor == null)
                throw new SensorApiException($"No {_native.DeviceType} sensor with serial {serialNumber} is connected");

            lock (OpenPorts)
            {
                if (_sensor?.Serial != serialNumber)
                {
                    if (!OpenPorts.Add(serialNumber))
                        throw new SensorApiException($"The port of {serialNumber} is already open", true);

                    // Opening another sensor releases the one this API had open.
                    if (_sensor != null)
                        OpenPorts.Remove(_sensor.Serial);
                }
            }

            _sensor = sensor;
            _log.Debug($"Opened {serialNumber}", nameof(Open));
        }

        public void Close()
        {
            if (_sensor == null)
                return;

            lock (OpenPorts)
            {
                OpenPorts.Remove(_sensor.Serial);
            }

            _log.Debug($"Closed {_sensor.Serial}", nameof(Close));
            _sensor = null;
        }

        public string ReadModuleId()
        {
            return OpenSensor().ModuleId;
        }

        public int[] ReadValues(string testName)
        {
            if (!OpenSensor().Readings.TryGetValue(testName, out var values))
                throw new SensorApiException($"{_sensor.Serial} gave no reading for {testName}");

            return values;
        }

        public StandInFrame CaptureFrame(string testName)
        {
            if (!OpenSensor().Frames.TryGetValue(testName, out var frame))
                throw new SensorApiException($"{_sensor.Serial} gave no frame for {testName}");

            return frame;
        }

        private StandInSensor OpenSensor()
        {
            return _sensor ?? throw new SensorApiException("The sensor is not open");
        }
    }

    public class SensorApiExceptionInterpreter : ISensorApiExceptionInterpreter
    {
        public ErrorInformation CreateErrorInformation(SensorApiException exception)
        {
            var advice = exception.PortOpened
                ? "Close the program that uses it, or unplug and reconnect the device."
                : "Check the connection and the station setup.";
            return new ErrorInformation($"Sensor error: {exception.Message}. {advice}", exception.PortOpened);
        }
    }

    /// <summary>
    /// All sensors of the four device families; a family whose list fails is logged and skipped.
    /// </summary>
    public class AllConnectedDeviceList : IConnectedDeviceList
    {
        private readonly ILog _log;
        private readonly ISensorApiNative[] _natives;

        public AllConnectedDeviceList(ILog log, params ISensorApiNative[] natives)
        {
            _log = log;
            _natives = natives;
        }

        public IEnumerable<FpcDeviceManaged> GetConnectedDevices()
        {
            var devices = new List<FpcDeviceManaged>();
            foreach (var native in _natives)
            {
                try
                {
                    devices.AddRange(native.GetSensors().Select(sensor => new FpcDeviceManaged(sensor.Serial, sensor.Description, sensor.DeviceType)));
                }
                catch (SensorApiException exception)
                {
                    _log.Error($"Listing {native.DeviceType} devices failed", exception, nameof(GetConnectedDevices));
                }
            }

            return devices;
        }
    }
}
