// Stand-in for the maker's sensor API (SensorApiNet): a device can't be had here, so the
// connected sensors are those listed in StandInSensors.xml in the working directory, with their
// module id, readings and frames by test class name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using SensorApiNet.Enums;
using SensorApiNet.Exception;

namespace SensorApiNet
{
    public class StandInFrame
    {
        public StandInFrame(int width, int height, byte[] pixels)
        {
            Width = width;
            Height = height;
            Pixels = pixels;
        }

        public int Width { get; }
        public int Height { get; }
        public byte[] Pixels { get; }
    }

    public class StandInSensor
    {
        public const string FileName = "StandInSensors.xml";

        public string Serial { get; private set; }
        public string Description { get; private set; }
        public DravolixDeviceType DeviceType { get; private set; }
        public string ModuleId { get; private set; }
        public Dictionary<string, int[]> Readings { get; } = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, StandInFrame> Frames { get; } = new Dictionary<string, StandInFrame>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// No file means no sensor is connected; a file that can't be read throws
        /// SensorApiException.
        /// </summary>
        public static List<StandInSensor> ReadAll()
        {
            if (!File.Exists(FileName))
                return new List<StandInSensor>();

            try
            {
                return XDocument.Load(FileName).Root.Elements("Sensor").Select(Parse).ToList();
            }
            catch (System.Exception exception) when (exception is XmlException || exception is FormatException || exception is ArgumentException)
            {
                throw new SensorApiException($"{FileName} could not be read: {exception.Message}");
            }
        }

        private static StandInSensor Parse(XElement element)
        {
            var sensor = new StandInSensor
            {
                Serial = (string)element.Attribute("Serial"),
                Description = (string)element.Attribute("Description"),
                DeviceType = (DravolixDeviceType)Enum.Parse(typeof(DravolixDeviceType), (string)element.Attribute("DeviceType")),
                ModuleId = (string)element.Attribute("ModuleId"),
            };
            foreach (var reading in element.Elements("Reading"))
            {
                sensor.Readings[(string)reading.Attribute("Test")] = Numbers(reading.Value);
            }

            foreach (var frame in element.Elements("Frame"))
            {
                // The listed pixel values repeat row by row until the frame is full.
                var width = (int)frame.Attribute("Width");
                var height = (int)frame.Attribute("Height");
                var pattern = Numbers(frame.Value);
                var pixels = Enumerable.Range(0, width * height).Select(i => (byte)pattern[i % pattern.Length]).ToArray();
                sensor.Frames[(string)frame.Attribute("Test")] = new StandInFrame(width, height, pixels);
            }

            return sensor;
        }

        private static int[] Numbers(string text)
        {
            return text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        }
    }
}
