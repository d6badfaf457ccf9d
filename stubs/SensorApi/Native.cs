// Stand-in for the maker's sensor API (SensorApiNet): the native interface of each device
// family. Each one reports the stand-in sensors of its own device type.
using System.Collections.Generic;
using System.Linq;
using SensorApiNet.Enums;
using SensorApiNet.Interface;

namespace SensorApiNet.Interface
{
    public interface ISensorApiNative
    {
        DravolixDeviceType DeviceType { get; }
        IEnumerable<StandInSensor> GetSensors();
    }

    public interface IConnectedDeviceList
    {
        IEnumerable<FpcDeviceManaged> GetConnectedDevices();
    }
}

namespace SensorApiNet
{
    public abstract class SensorApiNativeBase : ISensorApiNative
    {
        protected SensorApiNativeBase(DravolixDeviceType deviceType)
        {
            DeviceType = deviceType;
        }

        public DravolixDeviceType DeviceType { get; }

        public IEnumerable<StandInSensor> GetSensors()
        {
            return StandInSensor.ReadAll().Where(sensor => sensor.DeviceType == DeviceType).ToList();
        }
    }

    public class SensorApiNativeDesktop : SensorApiNativeBase
    {
        public SensorApiNativeDesktop() : base(DravolixDeviceType.Desktop) { }
    }

    public class SensorApiNativeSensorController : SensorApiNativeBase
    {
        public SensorApiNativeSensorController() : base(DravolixDeviceType.SensorController) { }
    }

    public class SensorApiNativeMtc : SensorApiNativeBase
    {
        public SensorApiNativeMtc() : base(DravolixDeviceType.Mtc2) { }
    }

    public class SensorApiNativeHcpUart : SensorApiNativeBase
    {
        public SensorApiNativeHcpUart() : base(DravolixDeviceType.HeliosUart) { }
    }
}
