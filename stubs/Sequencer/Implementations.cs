// Stand-in for the maker's test sequencer (Sequencer.Models.Implementations): runs one test item
// against the device's sensor, and writes the plain text report of a run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DravolixCCore;
using Sequencer.Data;
using Sequencer.Data.Interface;
using Sequencer.Enums;
using Sequencer.Models.Interface;
using SensorApiNet.Exception;
using SensorApiNet.Structs;
using TestsModule.Data;
using TestsModule.Enums;

namespace Sequencer.Models.Implementations
{
    /// <summary>
    /// An item's settings choose what it does; several may be combined in one item:
    /// UserAction (a text for the operator), FixtureWait (a FixtureControlWaitEvent), Min and/or
    /// Max (limits on the sensor's reading), Image (a TestImageType: a frame from the sensor),
    /// AfdThreshold (the four plate readings must reach it), Question (asks the operator;
    /// WaitSeconds, default 30, bounds the wait). The item fails when any check fails.
    /// </summary>
    public class TestRunner : ITestRunner
    {
        private const string CapacitanceTest = "TestCapacitance";
        private readonly IConnectedDevice _connectedDevice;

        public TestRunner(IConnectedDevice connectedDevice)
        {
            _connectedDevice = connectedDevice;
        }

        public TestMethodConclusion Run(TestItem item, Sequencer sequencer)
        {
            var settings = item.Settings;
            var testName = item.Class.Name;
            var passed = true;
            try
            {
                if (settings.TryGetValue("UserAction", out var userAction))
                    sequencer.OnUserAction(userAction);

                if (settings.TryGetValue("FixtureWait", out var fixtureWait))
                    sequencer.OnFixtureControlWait(ParseEnum<FixtureControlWaitEvent>(fixtureWait));

                if (settings.ContainsKey("Min") || settings.ContainsKey("Max"))
                    passed &= CheckLimits(item, sequencer);

                if (settings.TryGetValue("Image", out var imageType))
                    CaptureImage(testName, ParseEnum<TestImageType>(imageType), sequencer);

                if (settings.TryGetValue("AfdThreshold", out var threshold))
                    passed &= CheckAfdPlates(item, int.Parse(threshold), sequencer);

                if (settings.TryGetValue("Question", out var question))
                    passed &= AskOperator(item, question, sequencer);
            }
            catch (SensorApiException exception)
            {
                sequencer.OnTextMessage($"{item.ItemName}: {exception.Message}", TypeOfMessage.Response_Error);
                return TestMethodConclusion.Error;
            }

            return passed ? TestMethodConclusion.Success : TestMethodConclusion.Failure;
        }

        private bool CheckLimits(TestItem item, Sequencer sequencer)
        {
            var value = _connectedDevice.Sensor.ReadValues(item.Class.Name)[0];
            var min = item.Settings.TryGetValue("Min", out var minText) ? int.Parse(minText) : int.MinValue;
            var max = item.Settings.TryGetValue("Max", out var maxText) ? int.Parse(maxText) : int.MaxValue;
            var passed = value >= min && value <= max;

            if (string.Equals(item.Class.Name, CapacitanceTest, StringComparison.OrdinalIgnoreCase))
                sequencer.OnCapacitancePaintedImageUpdatedPixels(value);

            sequencer.OnTextMessage($"{item.ItemName}: {value} (limits {minText ?? "-"} to {maxText ?? "-"})",
                passed ? TypeOfMessage.Response_Ok : TypeOfMessage.Response_Error);
            return passed;
        }

        private unsafe void CaptureImage(string testName, TestImageType imageType, Sequencer sequencer)
        {
            var frame = _connectedDevice.Sensor.CaptureFrame(testName);
            fixed (byte* pixels = frame.Pixels)
            {
                var image = new DravolixImage
                {
                    buffer = pixels,
                    format = new DravolixImageFormat { width = (uint)frame.Width, height = (uint)frame.Height }
                };
                sequencer.OnImageCaptured(&image, imageType);
            }

            sequencer.OnTextMessage($"{testName}: {imageType} frame {frame.Width}x{frame.Height}", TypeOfMessage.Info);
        }

        private bool CheckAfdPlates(TestItem item, int threshold, Sequencer sequencer)
        {
            var plates = _connectedDevice.Sensor.ReadValues(item.Class.Name);
            if (plates.Length < 4)
                throw new SensorApiException($"{_connectedDevice.SerialNumber} gave {plates.Length} plate readings for {item.Class.Name}, not 4");

            var values = new AnalogFingerCalibration { Plate0 = plates[0], Plate1 = plates[1], Plate2 = plates[2], Plate3 = plates[3] };
            sequencer.OnAfdValuesReceived(threshold, values);
            var passed = plates.Take(4).All(plate => plate >= threshold);
            sequencer.OnTextMessage($"{item.ItemName}: plates {string.Join(", ", plates.Take(4))} (threshold {threshold})",
                passed ? TypeOfMessage.Response_Ok : TypeOfMessage.Response_Error);
            return passed;
        }

        private static bool AskOperator(TestItem item, string question, Sequencer sequencer)
        {
            var seconds = item.Settings.TryGetValue("WaitSeconds", out var wait) ? int.Parse(wait) : 30;
            var decision = sequencer.OnTestUserFeedback(new UserFeedback(question, TimeSpan.FromSeconds(seconds)));
            var passed = decision == UserDecision.Accept;
            sequencer.OnTextMessage($"{item.ItemName}: operator answered {decision}",
                passed ? TypeOfMessage.Response_Ok : TypeOfMessage.Response_Error);
            return passed;
        }

        private static T ParseEnum<T>(string text) => (T)Enum.Parse(typeof(T), text, true);
    }

    public class TestReportHelper : ITestReportHelper
    {
        /// <summary>
        /// TestReportFolder\product\serial, created when missing.
        /// </summary>
        public string ResolveTestReportFolder(IConnectedDevice connectedDevice, ISequencerConfiguration configuration)
        {
            var folder = Path.Combine(configuration.TestReportFolder ?? string.Empty,
                connectedDevice.ProductConfiguration.GetProductName(), connectedDevice.SerialNumber);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    public class TestReport : ITestReport
    {
        private readonly IConnectedDevice _connectedDevice;
        private readonly ISequencerConfiguration _configuration;
        private readonly string _folder;
        private readonly List<string> _lines = new List<string>();

        public TestReport(IConnectedDevice connectedDevice, ISequencerConfiguration configuration, string folder)
        {
            _connectedDevice = connectedDevice;
            _configuration = configuration;
            _folder = folder;
        }

        public void Add(string line)
        {
            _lines.Add(line);
        }

        /// <summary>
        /// Writes the report as LogFileSavingSetting says: every run, failed runs only, or none.
        /// </summary>
        public void Save(bool passed)
        {
            var setting = _connectedDevice.LogFileSavingSetting;
            if (setting == LogFileSavingSetting.DoNotSave || (setting == LogFileSavingSetting.SaveFailedOnly && passed))
                return;

            var moduleId = _connectedDevice.UniqueModuleIdSetting == UniqueModuleIdSetting.EnterOrScanInSensorTestApp
                ? _connectedDevice.IdUserInput
                : _connectedDevice.UniqueModuleId;
            var now = DateTime.Now;
            var header = new[]
            {
                $"Product: {_connectedDevice.ProductConfiguration.Description}",
                $"Serial: {_connectedDevice.SerialNumber}",
                $"Module id: {moduleId}",
                $"Test level: {_configuration.TestLevel}",
                $"Time: {now:yyyy-MM-dd HH:mm:ss}",
                $"Result: {(passed ? "PASS" : "FAIL")}",
                string.Empty,
            };
            File.WriteAllLines(Path.Combine(_folder, $"{_connectedDevice.SerialNumber}_{now:yyyyMMdd_HHmmss}_{(passed ? "PASS" : "FAIL")}.txt"), header.Concat(_lines));
        }
    }
}
