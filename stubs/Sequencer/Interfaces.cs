// Stand-in for the maker's test sequencer (Sequencer.Models.Interface): the sequencer, its
// events, its configuration and its factories.
using DravolixCCore;
using ProdTestLibNet.Enums;
using Sequencer.Data;
using Sequencer.Data.Interface;
using SensorApiNet.Structs;
using TestsModule.Data;
using TestsModule.Enums;

namespace Sequencer.Models.Interface
{
    public delegate void TextMessageEventHandler(string text, string serialNumber, TypeOfMessage typeOfMessage);
    public delegate void TestIntegerUpdatedEventHandler(int value, string serialNumber);
    public delegate UserDecision TestUserFeedback(string serialNumber, UserFeedback userFeedback);
    public unsafe delegate void AllImageCapturedEventHandler(string serialNumber, DravolixImage* image, TestImageType testImageType);
    public delegate void AllAfdValuesReceivedEventHandler(string serialNumber, int threshold, AnalogFingerCalibration values);
    public delegate void TestStartEventHandler(string serialNumber, string testName);
    public delegate void TestEndEventHandler(string serialNumber, string testName, TestMethodConclusion testResult);
    public delegate void FixtureControlWaitEventHandler(string serialNumber, FixtureControlWaitEvent fixtureControlWaitEvent);
    public delegate void UserActionEventHandler(string text, string serialNumber, TypeOfMessage typeOfMessage);

    public interface ISequencerConfiguration
    {
        string TestReportFolder { get; }
        fpc_test_level_t TestLevel { get; set; }
    }

    public interface ISequencer
    {
        event TextMessageEventHandler TextMessage;
        event TestIntegerUpdatedEventHandler CapacitancePaintedImageUpdatedPixels;
        event TestUserFeedback TestUserFeedbackEvent;
        event AllImageCapturedEventHandler ImageCaptured;
        event AllAfdValuesReceivedEventHandler AfdValuesReceived;
        event TestStartEventHandler TestStarted;
        event TestEndEventHandler TestEnded;
        event FixtureControlWaitEventHandler FixtureControlWait;
        event UserActionEventHandler UserAction;

        /// <summary>
        /// Runs the device's tests; true when all passed.
        /// </summary>
        bool Start();
    }

    public interface ISequencerFactory
    {
        ISequencer CreateSequencer(IConnectedDevice connectedDevice, ISequencerConfiguration configuration);
        string ResolveTestReportFolder(IConnectedDevice connectedDevice, ISequencerConfiguration configuration);
    }

    public interface ITestRunner
    {
        TestMethodConclusion Run(TestItem item, Sequencer sequencer);
    }

    public interface ITestReport
    {
        void Add(string line);
        void Save(bool passed);
    }

    public interface ITestReportHelper
    {
        string ResolveTestReportFolder(IConnectedDevice connectedDevice, ISequencerConfiguration configuration);
    }

    public interface ITestRunnerFactory
    {
        ITestRunner Create(IConnectedDevice connectedDevice);
    }

    public interface ITestReportFactory
    {
        ITestReport Create(IConnectedDevice connectedDevice, ISequencerConfiguration configuration, string folder);
    }

    public interface ITestReportHelperFactory
    {
        ITestReportHelper Create();
    }
}
