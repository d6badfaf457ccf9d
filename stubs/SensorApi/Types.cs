// Stand-in for the maker's sensor API (SensorApiNet): enums, structs, the device record, errors.
namespace SensorApiNet.Enums
{
    public enum DravolixDeviceType
    {
        Desktop,
        SensorController,
        Mtc2,
        HeliosUart,
    }

    public enum HalGpioDirection
    {
        Input,
        Output,
    }
}

namespace SensorApiNet.Structs
{
    using SensorApiNet.Enums;

    public struct HalGpioSetup_t
    {
        public bool Gpio0Enabled;
        public bool Gpio1Enabled;
        public bool Gpio2Enabled;
        public bool Gpio3Enabled;
        public bool Gpio4Enabled;
        public bool Gpio5Enabled;
        public HalGpioDirection Gpio0Direction;
        public HalGpioDirection Gpio1Direction;
        public HalGpioDirection Gpio2Direction;
        public HalGpioDirection Gpio3Direction;
        public HalGpioDirection Gpio4Direction;
        public HalGpioDirection Gpio5Direction;
    }

    /// <summary>
    /// Readings of the four analog finger detect plates.
    /// </summary>
    public struct AnalogFingerCalibration
    {
        public int Plate0;
        public int Plate1;
        public int Plate2;
        public int Plate3;
    }
}

namespace SensorApiNet
{
    using SensorApiNet.Enums;

    /// <summary>
    /// A connected sensor as the device lists report it.
    /// </summary>
    public class FpcDeviceManaged
    {
        public FpcDeviceManaged(string serialNumber, string description, DravolixDeviceType type)
        {
            SerialNumber = serialNumber;
            Description = description;
            Type = type;
        }

        public string SerialNumber { get; }
        public string Description { get; }
        public DravolixDeviceType Type { get; }
    }
}

namespace SensorApiNet.Exception
{
    public class SensorApiException : System.Exception
    {
        public SensorApiException(string message, bool portOpened = false) : base(message)
        {
            PortOpened = portOpened;
        }

        /// <summary>
        /// True when the port was found already open, by this or another program.
        /// </summary>
        public bool PortOpened { get; }
    }
}

namespace SensorApiNet.Data
{
    public class ErrorInformation
    {
        public ErrorInformation(string userText, bool portIsLikelyOpened)
        {
            UserText = userText;
            PortIsLikelyOpened = portIsLikelyOpened;
        }

        public string UserText { get; }
        public bool PortIsLikelyOpened { get; }
    }
}
