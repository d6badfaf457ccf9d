using System.Collections.Generic;
using System.IO;
using Dravolix.ModuleTestTool.Model;
using Logger.Log4Net;
using Sequencer.Data;
using Sequencer.Data.Interface;
using Sequencer.Enums;
using Sequencer.Models;
using Sequencer.Models.Interface;
using SensorApiNet;
using SensorApiNet.Enums;
using SensorApiNet.Model;
using SensorApiNet.Structs;
using TestsModule.Data;
using TestsModule.Enums;
using Xunit;

namespace ModuleTestTool.Tests
{
    /// <summary>
    /// A run of a sequence file on a stand-in sensor, through SequencerFactory and SequencerAdapter
    /// joined as ServiceLocator joins them.
    /// </summary>
    [Collection("Working directory")]
    public class SequencerAdapterTests : System.IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own folder. Its
        /// Path becomes the report folder in CreateSequencer.
        /// </summary>
        private readonly TemporaryWorkingDirectory _folder = new TemporaryWorkingDirectory();
        /// <summary>
        /// Set only by CreateSequencer. It stays null when a test fails before that point, which is
        /// why Dispose uses a null-conditional call.
        /// </summary>
        private ConnectedDevice _device;

        /// <summary>
        /// One Desktop sensor, K-1, with readings for three tests: capacitance 40, four AFD values
        /// and a 4x2 frame. The events test expects Plate3 to carry 140, the last AFD value, and
        /// buffer[1] to be 255.
        /// </summary>
        private const string Sensors =
            "<StandInSensors><Sensor Serial='K-1' Description='Desktop reader' DeviceType='Desktop' ModuleId='M100'>" +
            "<Reading Test='TestCapacitance'>40</Reading><Reading Test='TestAfd'>120 130 125 140</Reading>" +
            "<Frame Test='TestImage' Width='4' Height='2'>0 255</Frame></Sensor></StandInSensors>";

        /// <summary>
        /// Four items run in this order. The capacitance limits 10 to 50 take the reading 40. The
        /// Image item asks for the Capacitance image type, so ImageCaptured reports Capacitance
        /// even though the frame belongs to TestImage. The Finger item sets an action, a fixture
        /// wait and a question.
        /// </summary>
        private const string Sequence =
            "<Sequence><Item Name='Capacitance' Class='TestCapacitance'><Setting Name='Min' Value='10'/><Setting Name='Max' Value='50'/></Item>" +
            "<Item Name='Image' Class='TestImage'><Setting Name='Image' Value='Capacitance'/></Item>" +
            "<Item Name='Finger detect' Class='TestAfd'><Setting Name='AfdThreshold' Value='100'/></Item>" +
            "<Item Name='Finger' Class='TestFinger'><Setting Name='UserAction' Value='Place a finger'/>" +
            "<Setting Name='FixtureWait' Value='WaitForInsertedFinger'/><Setting Name='Question' Value='Is the LED on?'/><Setting Name='WaitSeconds' Value='1'/></Item></Sequence>";

        [Fact]
        public unsafe void RunForwardsTheSequencersEvents()
        {
            var adapter = CreateSequencer();
            var events = new List<string>();
            adapter.TestStarted += (serial, test) => events.Add($"start {serial} {test}");
            adapter.TestEnded += (serial, test, result) => events.Add($"end {test} {result}");
            adapter.CapacitancePaintedImageUpdatedPixels += (value, serial) => events.Add($"pixels {value}");
            adapter.ImageCaptured += (serial, image, type) => events.Add($"image {type} {image->format.width}x{image->format.height} {image->buffer[1]}");
            adapter.AfdValuesReceived += (serial, threshold, values) => events.Add($"afd {threshold} {values.Plate3}");
            adapter.UserAction += (text, serial, type) => events.Add($"action {text}");
            adapter.FixtureControlWait += (serial, wait) => events.Add($"fixture {wait}");
            adapter.TestUserFeedbackEvent += (serial, feedback) =>
            {
                events.Add($"question {feedback.MessageToUser}");
                return UserDecision.Accept;
            };
            // Text messages are only counted, because their wording is not under test. Four runs
            // give four messages.
            var messages = 0;
            adapter.TextMessage += (text, serial, type) => messages++;

            // Start returns true here, after all four items end in Success.
            Assert.True(adapter.Start());

            Assert.Equal(new[]
            {
                "start K-1 TestCapacitance", "pixels 40", "end TestCapacitance Success",
                "start K-1 TestImage", "image Capacitance 4x2 255", "end TestImage Success",
                "start K-1 TestAfd", "afd 100 140", "end TestAfd Success",
                "start K-1 TestFinger", "action Place a finger", "fixture WaitForInsertedFinger", "question Is the LED on?", "end TestFinger Success",
            }, events);
            Assert.Equal(4, messages);
        }

        [Fact]
        public void QuestionWithNoListenerIsAnsweredAbort()
        {
            var adapter = CreateSequencer();
            var answers = new List<string>();
            var results = new List<TestMethodConclusion>();
            adapter.TextMessage += (text, serial, type) => answers.Add(text);
            adapter.TestEnded += (serial, test, result) => results.Add(result);

            // With no TestUserFeedbackEvent handler the question is answered Abort. Start then
            // returns false.
            Assert.False(adapter.Start());

            // The message uses the item Name "Finger", not its class TestFinger.
            Assert.Contains("Finger: operator answered Abort", answers);
            // Index 3 is the fourth TestEnded, which belongs to TestFinger. The first three tests
            // still pass.
            Assert.Equal(TestMethodConclusion.Failure, results[3]);
        }

        [Fact]
        public void CancelDuringTheLastQuestionStopsTheRunUnreported()
        {
            var adapter = CreateSequencer();
            adapter.TestUserFeedbackEvent += (serial, feedback) =>
            {
                // The device is cancelled from inside the handler. Start therefore throws
                // OperationCanceledException instead of returning.
                _device.Cancel();
                return UserDecision.Accept;
            };

            Assert.Throws<System.OperationCanceledException>(() => adapter.Start());

            // GetDirectories(...)[0] throws when the run made no subfolder, so the run must have
            // created one. It must also hold no files at any depth.
            Assert.Empty(Directory.GetFiles(Directory.GetDirectories(_folder.Path)[0], "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void DisposedAdapterForwardsNothing()
        {
            var adapter = CreateSequencer();
            var started = 0;
            adapter.TestStarted += (serial, test) => started++;

            // Start is still called after Dispose, to show that the handlers registered earlier
            // get nothing.
            adapter.Dispose();
            adapter.Start();

            Assert.Equal(0, started);
        }

        public void Dispose()
        {
            // The sensor is closed before the folder is removed.
            _device?.Sensor.Close();
            _folder.Dispose();
        }

        private SequencerAdapter CreateSequencer()
        {
            // Relative paths, so both files land in whatever the current directory is when the
            // test runs.
            File.WriteAllText("StandInSensors.xml", Sensors);
            File.WriteAllText("sequence.xml", Sequence);
            var log = new Log();
            IXmlHelper xmlHelper = new XmlHelper();
            // Parameter content is loaded into the parsed items before they are handed to the
            // device.
            var testItems = new SequenceXmlParser(xmlHelper, new TestXmlParser(xmlHelper)).Parse("sequence.xml");
            new TestParameterContentLoader().Load(testItems);
            // The product is looked up by its description. GetProductConfiguration gives null when
            // no description matches. Only a Test sequence is supplied.
            _device = new ConnectedDevice(new SensorApi(new SensorApiNativeDesktop(), new CompanionChipConverter(), log),
                "K-1", DravolixDeviceType.Desktop, new SupportedFpcProducts().GetProductConfiguration("KESTREL sensor module"),
                ProductionMode.Simple, UniqueModuleIdSetting.ReadFromSensor, LogFileSavingSetting.SaveAll,
                default, new HalGpioSetup_t(), new Dictionary<SequenceType, ITestItems> { [SequenceType.Test] = testItems }, null);
            _device.Open();
            // The cast in the return relies on this delegate: every sequencer the factory creates
            // comes back as a SequencerAdapter.
            var factory = new SequencerFactory(new TestReportHelperFactory(), new TestRunnerFactory(), new TestReportFactory(),
            sequencer => new SequencerAdapter(sequencer));
            // The global:: path keeps the name from resolving against another namespace in scope.
            var configuration = new global::ModuleTestTool.Data.TestStationConfiguration { TestReportFolder = _folder.Path };
            return (SequencerAdapter)factory.CreateSequencer(_device, configuration);
        }
    }
}
