// Stand-in for the maker's test sequencer (Sequencer.Models): runs a device's control tests, its
// product sequence and its customer tests, raising an event for each step.
using System;
using DravolixCCore;
using Sequencer.Data.Interface;
using Sequencer.Enums;
using Sequencer.Models.Implementations;
using Sequencer.Models.Interface;
using SensorApiNet.Structs;
using TestsModule.Data;
using TestsModule.Enums;

namespace Sequencer.Models
{
    public class Sequencer : ISequencer
    {
        private readonly IConnectedDevice _connectedDevice;
        private readonly ITestRunner _testRunner;
        private readonly ITestReport _testReport;

        public Sequencer(IConnectedDevice connectedDevice, ITestRunner testRunner, ITestReport testReport)
        {
            _connectedDevice = connectedDevice;
            _testRunner = testRunner;
            _testReport = testReport;
        }

        public event TextMessageEventHandler TextMessage;
        public event TestIntegerUpdatedEventHandler CapacitancePaintedImageUpdatedPixels;
        public event TestUserFeedback TestUserFeedbackEvent;
        public event AllImageCapturedEventHandler ImageCaptured;
        public event AllAfdValuesReceivedEventHandler AfdValuesReceived;
        public event TestStartEventHandler TestStarted;
        public event TestEndEventHandler TestEnded;
        public event FixtureControlWaitEventHandler FixtureControlWait;
        public event UserActionEventHandler UserAction;

        /// <summary>
        /// Throws OperationCanceledException when the device is cancelled: the check comes before each
        /// item and once more after the last, so a cancelled run is neither counted nor reported.
        /// </summary>
        public bool Start()
        {
            var serial = _connectedDevice.SerialNumber;
            var allPassed = true;
            _connectedDevice.ClearCancel();

            foreach (SequenceType type in Enum.GetValues(typeof(SequenceType)))
            {
                if (!_connectedDevice.SequenceControlTests.TryGetValue(type, out var testItems))
                    continue;

                foreach (var item in testItems.Items)
                {
                    _connectedDevice.ThrowIfCancelled();
                    TestStarted?.Invoke(serial, item.Class.Name);
                    var conclusion = _testRunner.Run(item, this);
                    _testReport.Add($"{type}\t{item.ItemName}\t{item.Class.Name}\t{conclusion}");
                    TestEnded?.Invoke(serial, item.Class.Name, conclusion);
                    allPassed &= conclusion == TestMethodConclusion.Success;
                }
            }

            _connectedDevice.ThrowIfCancelled();
            _testReport.Save(allPassed);
            return allPassed;
        }

        internal void OnTextMessage(string text, TypeOfMessage typeOfMessage)
        {
            _testReport.Add(text);
            TextMessage?.Invoke(text, _connectedDevice.SerialNumber, typeOfMessage);
        }

        internal void OnCapacitancePaintedImageUpdatedPixels(int value) => CapacitancePaintedImageUpdatedPixels?.Invoke(value, _connectedDevice.SerialNumber);

        /// <summary>
        /// With no listener nobody can answer, so the question is aborted.
        /// </summary>
        internal UserDecision OnTestUserFeedback(UserFeedback userFeedback) => TestUserFeedbackEvent?.Invoke(_connectedDevice.SerialNumber, userFeedback) ?? UserDecision.Abort;

        internal unsafe void OnImageCaptured(DravolixImage* image, TestImageType testImageType) => ImageCaptured?.Invoke(_connectedDevice.SerialNumber, image, testImageType);

        internal void OnAfdValuesReceived(int threshold, AnalogFingerCalibration values) => AfdValuesReceived?.Invoke(_connectedDevice.SerialNumber, threshold, values);

        internal void OnFixtureControlWait(FixtureControlWaitEvent fixtureControlWaitEvent) => FixtureControlWait?.Invoke(_connectedDevice.SerialNumber, fixtureControlWaitEvent);

        internal void OnUserAction(string text) => UserAction?.Invoke(text, _connectedDevice.SerialNumber, TypeOfMessage.Info);
    }

    public class SequencerFactory : ISequencerFactory
    {
        private readonly ITestReportHelperFactory _testReportHelperFactory;
        private readonly ITestRunnerFactory _testRunnerFactory;
        private readonly ITestReportFactory _testReportFactory;
        private readonly Func<Sequencer, ISequencer> _sequencerFunc;

        /// <param name="sequencerFunc">Wraps each new sequencer in what callers are handed.</param>
        public SequencerFactory(ITestReportHelperFactory testReportHelperFactory, ITestRunnerFactory testRunnerFactory,
            ITestReportFactory testReportFactory, Func<Sequencer, ISequencer> sequencerFunc)
        {
            _testReportHelperFactory = testReportHelperFactory;
            _testRunnerFactory = testRunnerFactory;
            _testReportFactory = testReportFactory;
            _sequencerFunc = sequencerFunc;
        }

        public ISequencer CreateSequencer(IConnectedDevice connectedDevice, ISequencerConfiguration configuration)
        {
            var report = _testReportFactory.Create(connectedDevice, configuration, ResolveTestReportFolder(connectedDevice, configuration));
            return _sequencerFunc(new Sequencer(connectedDevice, _testRunnerFactory.Create(connectedDevice), report));
        }

        public string ResolveTestReportFolder(IConnectedDevice connectedDevice, ISequencerConfiguration configuration)
        {
            return _testReportHelperFactory.Create().ResolveTestReportFolder(connectedDevice, configuration);
        }
    }

    public class TestRunnerFactory : ITestRunnerFactory
    {
        public ITestRunner Create(IConnectedDevice connectedDevice) => new TestRunner(connectedDevice);
    }

    public class TestReportFactory : ITestReportFactory
    {
        public ITestReport Create(IConnectedDevice connectedDevice, ISequencerConfiguration configuration, string folder) =>
            new TestReport(connectedDevice, configuration, folder);
    }

    public class TestReportHelperFactory : ITestReportHelperFactory
    {
        public ITestReportHelper Create() => new TestReportHelper();
    }
}
