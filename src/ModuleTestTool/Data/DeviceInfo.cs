/*
 * Describes one detected device, fixed at construction except IncludeInTest.
 */
using SensorApiNet.Enums;

namespace ModuleTestTool.Data
{
    public class DeviceInfo
    {
        public string Serial { get; }
        public string Description { get; }
        /// <summary>
        /// The only settable member, so a device can be added to or removed from a test run after
        /// creation.
        /// </summary>
        public bool IncludeInTest { get; set; }
        public DravolixDeviceType DeviceType { get; }

        public DeviceInfo(string serial, string description, bool includeInTest, DravolixDeviceType deviceType)
        {
            Serial = serial;
            Description = description;
            IncludeInTest = includeInTest;
            DeviceType = deviceType;
        }
    }
}
