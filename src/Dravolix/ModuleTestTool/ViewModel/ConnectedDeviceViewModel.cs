/*
 * Presents one connected sensor module to the UI and runs its test sequence. Commands and a
 * Stateless state machine gate the run. The machine starts Unconfigured and becomes Configured
 * once the station configuration has been read in the background. From Configured it moves on to
 * InputId or WaitForStartTest, then to TestRunning, and StopTest returns it to Configured. A run
 * creates a sequencer from the station configuration and subscribes to its events. It then blocks
 * a thread-pool thread in Start() and counts the pass or fail result. Sequencer events update
 * messages, images, the per-test status list and the user prompt, mostly through the dispatcher.
 * An approve/reject prompt blocks the sequencer's thread on a ManualResetEvent until a command
 * sets it or the wait times out.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Dravolix.ModuleTestTool.Data.Interface;
using Dravolix.ModuleTestTool.Service.Interface;
using Dravolix.ModuleTestTool.Threading.Interface;
using Dravolix.ModuleTestTool.ViewModel.Interface;
using Dravolix.ModuleTestTool.ViewModel.Messages;
using DravolixCCore;
using DravolixCCore.Imaging;
using DravolixCCore.Imaging.Interface;
using Imaging;
using Logger;
using Sequencer.Data;
using Sequencer.Data.Interface;
using Sequencer.Enums;
using Sequencer.Models.Interface;
using SensorApiNet.Data;
using SensorApiNet.Exception;
using SensorApiNet.Model.Interface;
using SensorApiNet.Structs;
using Stateless;
using TestsModule.Data;
using TestsModule.Enums;

namespace Dravolix.ModuleTestTool.ViewModel
{
	/// <summary>
	/// Most setters go through MvvmLight Set, which raises PropertyChanged only when the value
	/// actually changes.
	/// </summary>
	public class ConnectedDeviceViewModel : GalaSoft.MvvmLight.ViewModelBase, IConnectedDeviceViewModel
	{
		/// <summary>
		/// Approve and Reject signal this event, and GetUserFeedback waits on it; _decision carries
		/// the answer across threads.
		/// </summary>
		private readonly ManualResetEvent _decisionCompleted = new ManualResetEvent(false);
		private readonly IDispatcher _dispatcher;
		private readonly ILog _log;
		/// <summary>
		/// Matches any character other than a letter, digit, underscore or dot, so "ab-1" matches
		/// on '-' while "mod_1.2" does not.
		/// </summary>
		private readonly Regex _illegalUniqueModulePattern = new Regex("[^a-z0-9_\\.]", RegexOptions.IgnoreCase);
		private readonly ITestStationConfigurationHandler _testStationConfigurationHandler;
		private readonly IRedGreenImageCreator _redGreenImageCreator;
		private readonly ISensorApiExceptionInterpreter _sensorApiExceptionInterpreter;
		private readonly ISequencerFactory _sequencerFactory;
		private readonly IExternalAppService _externalAppService;

		private uint _numberOfFailedTests;
		private uint _numberOfSuccessfulTests;
		private TestStatus _testStatus;
		private string _userAction;
		private bool _isRunTestEnabled;
		private bool _isCancelTestEnabled;
		private IImageControlViewModel _imageControlViewModel;
		private bool _isUniqueModelIdEnabled;
		/// <summary>
		/// Comes from the configuration's UserInputFilter and is null when that pattern failed to
		/// parse; validation then rejects every ID.
		/// </summary>
		private Regex _userInputFilter;
		private bool _decision;
		private string _capacitanceText;
		private bool _isCapacitanceUiVisible;
		private string _updatedPixelValue;
		private string _approveRejectMessage;
		private bool _isApproveRejectUiVisible;
		private bool _isEngineeringVisible;
		private FixtureControlWaitEvent _fixtureStatus;
		private readonly GalaSoft.MvvmLight.Command.RelayCommand _runTestRelayCommand;
		private readonly GalaSoft.MvvmLight.Command.RelayCommand _cancelTestRelayCommand;
		private readonly GalaSoft.MvvmLight.Command.RelayCommand _openTestFolderCommand;
		private bool _hasModuleIdErrors;
		private string _moduleIdError;
		/// <summary>
		/// Reused across runs until it has been cancelled, and replaced in OnRunTest after that.
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource;
		private IExecutingTestViewModel _selectedExecutingTest;
		private bool _isTestRunning;
		private StateMachine<State, Trigger> _stateMachine;
		private State _machineState;

		public enum Trigger
		{
			EnterId,
			IdNotRequired,
			StartTest,
			StopTest,
			Configured
		}

		public State MachineState
		{
			get => _machineState;
			private set => Set(ref _machineState, value);
		}

		public uint NumberOfSuccessfulTests
		{
			get => _numberOfSuccessfulTests;
			private set => Set(ref _numberOfSuccessfulTests, value);
		}

		public uint NumberOfFailedTests
		{
			get => _numberOfFailedTests;
			private set => Set(ref _numberOfFailedTests, value);
		}

		public TestStatus TestStatus
		{
			get => _testStatus;
			private set => Set(ref _testStatus, value);
		}

		public string UserAction
		{
			get => _userAction;
			private set => Set(ref _userAction, value);
		}

		public ObservableCollection<IExecutingTestViewModel> ExecutingTests { get; } =
			new ObservableCollection<IExecutingTestViewModel>();

		public bool IsEngineeringVisible
		{
			get => _isEngineeringVisible;
			private set => Set(ref _isEngineeringVisible, value);
		}

		public IImageControlViewModel ImageControlViewModel
		{
			get => _imageControlViewModel;
			private set => Set(ref _imageControlViewModel, value);
		}

		public string UniqueModuleId
		{
			// With ID entry enabled, this reads the operator's input, otherwise the ID the device
			// reports; the setter only ever writes IdUserInput.
			get => IsUniqueModelIdEnabled ? ConnectedDevice?.IdUserInput : ConnectedDevice?.UniqueModuleId;
			set
			{
				SetAndValidateUniqueModelId(value);
				RaisePropertyChanged();
			}
		}

		public bool IsApproveRejectUiVisible
		{
			get => _isApproveRejectUiVisible;
			private set => Set(ref _isApproveRejectUiVisible, value);
		}

		public string ApproveRejectMessage
		{
			get => _approveRejectMessage;
			private set => Set(ref _approveRejectMessage, value);
		}

		public string UpdatedPixelValue
		{
			get => _updatedPixelValue;
			private set => Set(ref _updatedPixelValue, value);
		}

		public bool IsCapacitanceUiVisible
		{
			get => _isCapacitanceUiVisible;
			private set => Set(ref _isCapacitanceUiVisible, value);
		}

		public string CapacitanceText
		{
			get => _capacitanceText;
			private set => Set(ref _capacitanceText, value);
		}

		public FixtureControlWaitEvent FixtureStatus
		{
			get => _fixtureStatus;
			private set => Set(ref _fixtureStatus, value);
		}

		public ObservableCollection<TextMessage> Messages { get; }

		public IConnectedDevice ConnectedDevice { get; set; }

		public ICommand RunTestCommand => _runTestRelayCommand;

		public ICommand CancelTestCommand => _cancelTestRelayCommand;
		public ICommand OpenTestFolderCommand => _openTestFolderCommand;

		public ICommand ApproveCommand { get; }

		public ICommand RejectCommand { get; }
		
		public ICommand RefreshStateCommand { get; }

		public bool IsUniqueModelIdEnabled
		{
			get => _isUniqueModelIdEnabled;
			private set => Set(ref _isUniqueModelIdEnabled, value);
		}

		public IExecutingTestViewModel SelectedExecutingTest
		{
			get => _selectedExecutingTest;
			private set => Set(ref _selectedExecutingTest, value);
		}

		public bool HasModuleIdErrors
		{
			get => _hasModuleIdErrors;
			private set => Set(ref _hasModuleIdErrors, value);
		}

		public string ModuleIdError
		{
			get => _moduleIdError;
			private set => Set(ref _moduleIdError, value);
		}

		/// <summary>
		/// Order matters here: the commands and the state machine must exist before
		/// InitializeFromStationConfiguration fires Configured. ConnectedDevice must also be
		/// assigned before ExtractTestsToRun reads its sequences.
		/// </summary>
		public ConnectedDeviceViewModel(
			IConnectedDevice connectedDevice,
			ITestStationConfigurationHandler testStationConfigurationHandler,
			IDispatcher dispatcher,
			IImageControlViewModel imageControlViewModel,
			ILog log,
			IRedGreenImageCreator redGreenImageCreator,
			ISensorApiExceptionInterpreter sensorApiExceptionInterpreter,
			ISequencerFactory sequencerFactory,
			IExternalAppService externalAppService)
		{
			if (connectedDevice == null) throw new ArgumentNullException(nameof(connectedDevice));
			if (testStationConfigurationHandler == null) throw new ArgumentNullException(nameof(testStationConfigurationHandler));
			if (dispatcher == null) throw new ArgumentNullException(nameof(dispatcher));
			if (imageControlViewModel == null) throw new ArgumentNullException(nameof(imageControlViewModel));
			if (log == null) throw new ArgumentNullException(nameof(log));
			if (redGreenImageCreator == null) throw new ArgumentNullException(nameof(redGreenImageCreator));
			if (sensorApiExceptionInterpreter == null) throw new ArgumentNullException(nameof(sensorApiExceptionInterpreter));
			if (sequencerFactory == null) throw new ArgumentNullException(nameof(sequencerFactory));
			if (externalAppService == null) throw new ArgumentNullException(nameof(externalAppService));

			_dispatcher = dispatcher;
			_log = log;
			_redGreenImageCreator = redGreenImageCreator;
			_sensorApiExceptionInterpreter = sensorApiExceptionInterpreter;
			_sequencerFactory = sequencerFactory;
			_externalAppService = externalAppService;
			ImageControlViewModel = imageControlViewModel;
			_testStationConfigurationHandler = testStationConfigurationHandler;
			ConnectedDevice = connectedDevice;
			IsUniqueModelIdEnabled = false;

			// The CanExecute lambdas read the private flags, so the view re-queries them only when
			// UpdateRunTestEnabled or UpdateCancelTestEnabled raises CanExecuteChanged.
			_runTestRelayCommand = new GalaSoft.MvvmLight.Command.RelayCommand(OnRunTest, () => IsRunTestEnabled);

			_cancelTestRelayCommand = new GalaSoft.MvvmLight.Command.RelayCommand(OnCancelTest, () => IsCancelTestEnabled);

			_openTestFolderCommand = new GalaSoft.MvvmLight.Command.RelayCommand(OnOpenTestFolder);

			// Re-raises the MachineState notification on the dispatcher so bindings re-read the
			// current state.
			RefreshStateCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() =>
			{
				_dispatcher.RunAsync(() => RaisePropertyChanged(nameof(MachineState)));
			});

			// Sets _decision before signalling, so the waiting GetUserFeedback reads the new value
			// once WaitOne returns.
			ApproveCommand = new GalaSoft.MvvmLight.Command.RelayCommand(
				() =>
				{
					_decision = true;
					_decisionCompleted.Set();
				});

			RejectCommand = new GalaSoft.MvvmLight.Command.RelayCommand(
				() =>
				{
					_decision = false;
					_decisionCompleted.Set();
				});

			// The machine starts Unconfigured and stays there until the asynchronous configuration
			// read below fires Configured.
			InitializeStateMachine();

			NumberOfSuccessfulTests = 0;
			NumberOfFailedTests = 0;

			Messages = new ObservableCollection<TextMessage>();

			UpdateCancelTestEnabled(false);
			UpdateRunTestEnabled(true);

			ApproveRejectMessage = "Approve";
			ExtractTestsToRun();

			MessengerInstance.Register<Messages.ApplicationMessage>(
				this,
				OnMessageReceived);

			// This is async void, so the constructor returns before the configuration has been
			// read; ID entry and engineering mode take effect later.
			InitializeFromStationConfiguration();
		}

		/// <summary>
		/// A SensorApiException from Close is logged and swallowed; Opened is cleared only when
		/// Close returned normally.
		/// </summary>
		public void Close()
		{
			try
			{
				ConnectedDevice?.Sensor?.Close();

				if (ConnectedDevice != null)
				{
					ConnectedDevice.Opened = false;
				}
			}
			catch (SensorApiException exception)
			{
				_log.Debug("Failed to close sensor", exception);
			}
		}

		public void Open()
		{
			try
			{
				ConnectedDevice.Open();
			}
			catch (SensorApiException exception)
			{
				// The interpreter turns the exception into operator text and a guess about the
				// port. That guess becomes Opened, so a port that may still be held is not
				// reported as closed.
				var errorInformation = _sensorApiExceptionInterpreter.CreateErrorInformation(exception);
				HandleTextMessage(errorInformation.UserText, ConnectedDevice.SerialNumber, TypeOfMessage.Response_Error);
				OnUserAction(errorInformation.UserText, ConnectedDevice.SerialNumber, TypeOfMessage.Response_Error);
				ConnectedDevice.Opened = errorInformation.PortIsLikelyOpened;
				_log.Debug("Failed to open device", exception);
			}
		}

		/// <summary>
		/// Each change also broadcasts TestIsRunning or TestIsFinished through the messenger so
		/// other view models can react.
		/// </summary>
		public bool IsTestRunning
		{
			get => _isTestRunning;
			private set
			{
				Set(ref _isTestRunning, value);
				MessengerInstance.Send(new Messages.ApplicationMessage
				{
					MessageType = value ? MessageType.TestIsRunning : MessageType.TestIsFinished
				});
			}
		}

		private bool IsRunTestEnabled
		{
			get => _isRunTestEnabled;
			set => Set(ref _isRunTestEnabled, value);
		}

		private bool IsCancelTestEnabled
		{
			get => _isCancelTestEnabled;
			set => Set(ref _isCancelTestEnabled, value);
		}

		/// <summary>
		/// ConfigureAwait(true) resumes on the captured context, so when this is constructed on the
		/// UI thread the property updates and the Configured trigger run there.
		/// </summary>
		private async void InitializeFromStationConfiguration()
		{
			var stationConfiguration = await ReadStationConfiguration().ConfigureAwait(true);

			InitializeUniqueModelId(stationConfiguration);
			InitializeEngineeringMode(stationConfiguration);
			_stateMachine.Fire(Trigger.Configured);
		}

		private void InitializeEngineeringMode(ITestStationConfiguration stationConfiguration)
		{
			IsEngineeringVisible = stationConfiguration.LogViewMode == LogViewModes.Engineering;
		}

		/// <summary>
		/// In ID-entry mode the current value is validated straight away, so an empty ID sets
		/// HasModuleIdErrors and disables Run before the first test.
		/// </summary>
		private void InitializeUniqueModelId(ITestStationConfiguration stationConfiguration)
		{
			IsUniqueModelIdEnabled = stationConfiguration.Identification.UniqueModuleIdSetting == UniqueModuleIdSetting.EnterOrScanInSensorTestApp;
			SetUserInputFilter(stationConfiguration.Identification.UserInputFilter);

			if (IsUniqueModelIdEnabled)
			{
				SetAndValidateUniqueModelId(UniqueModuleId);
			}
		}

		/// <summary>
		/// Only EngineeringMode messages are handled; every other message type falls through
		/// unchanged.
		/// </summary>
		private void OnMessageReceived(Messages.ApplicationMessage applicationMessage)
		{
			switch (applicationMessage.MessageType)
			{
				case MessageType.EngineeringMode:
					IsEngineeringVisible = applicationMessage.EngineeringMode;
					break;
			}
		}

		/// <summary>
		/// StopTest is fired here and again in RunTestAsync's finally block. The second one arrives
		/// in InputId or WaitForStartTest, where it is not permitted, so the no-op
		/// unhandled-trigger handler ignores it.
		/// </summary>
		private void OnCancelTest()
		{
			_stateMachine.Fire(Trigger.StopTest);
			// The task delegate never reads the token after it starts, so stopping a sequence
			// already in progress relies on ConnectedDevice.Cancel.
			ConnectedDevice.Cancel();
			_cancellationTokenSource?.Cancel();
		}

		private async void OnOpenTestFolder()
		{
			var stationConfiguration = await ReadStationConfiguration().ConfigureAwait(true);
			var testReportFolder = _sequencerFactory.ResolveTestReportFolder(ConnectedDevice, stationConfiguration);

			_externalAppService.OpenFolder(testReportFolder);
		}

		/// <summary>
		/// Runs the configuration read on the thread pool so file access does not block the caller;
		/// each call reads it afresh.
		/// </summary>
		private Task<ITestStationConfiguration> ReadStationConfiguration()
		{
			return Task.Run(() => _testStationConfigurationHandler.Read());
		}

		/// <summary>
		/// Resets the image, the message list, each test's status and the prompt before a new run,
		/// and swaps which of Run and Cancel is enabled.
		/// </summary>
		private void ClearPreviousStatus()
		{
			ImageControlViewModel.SetImage(null);
			ImageControlViewModel.Configure(0, null);

			UpdateRunTestEnabled(false);
			UpdateCancelTestEnabled(true);
			Messages.Clear();
			ClearTestSimpleStatus();
			UserAction = string.Empty;
		}

		/// <summary>
		/// IsTestRunning is set on the caller's thread before the task is queued. If the token is
		/// already cancelled, Task.Run never starts the delegate and the finally block below does
		/// not run.
		/// </summary>
		private Task RunTestAsync(CancellationToken token)
		{
			IsTestRunning = true;

			return Task.Run(async () =>
				{
					ISequencer sequencer = null;
					try
					{
						// Inside Task.Run there is no synchronization context, so everything after
						// this await runs on a pool thread; only work passed to _dispatcher
						// reaches the UI thread.
						var stationConfiguration = await ReadStationConfiguration().ConfigureAwait(true);
						sequencer = _sequencerFactory.CreateSequencer(this.ConnectedDevice, stationConfiguration);

						ConnectEventHandlers(sequencer);

						// The ID mode and input filter are refreshed from this run's
						// configuration, so the Configured entry action fired in finally picks the
						// next state from current settings.
						IsUniqueModelIdEnabled = stationConfiguration.Identification.UniqueModuleIdSetting ==
												UniqueModuleIdSetting.EnterOrScanInSensorTestApp;
						SetUserInputFilter(stationConfiguration.Identification.UserInputFilter);

						// Blocks until the whole sequence finishes; the returned flag decides
						// which counter is incremented and which TestStatus is shown.
						var moduleIsOk = sequencer.Start();

						if (moduleIsOk)
						{
							NumberOfSuccessfulTests++;
							TestStatus = TestStatus.Successful;
						}
						else
						{
							NumberOfFailedTests++;
							TestStatus = TestStatus.Failed;
						}
					}
					catch (OperationCanceledException exception)
					{
						// Cancellation is logged at debug level and the device is told to cancel
						// as well; the counters and TestStatus stay as they were.
						_log.Debug("A running test was cancelled", exception);
						ConnectedDevice.Cancel();
					}
					catch (Exception exception)
					{
						_log.Error("Unknown error when running test", exception, nameof(RunTestAsync));
					}
					finally
					{
						// Unsubscribing stops a finished sequencer from calling back into this
						// view model.
						if (sequencer != null) DisconnectEventHandlers(sequencer);
						UpdateRunTestEnabled(true);
						// In ID-entry mode this empty value fails validation. It sets
						// HasModuleIdErrors and queues Run to be disabled after the enable queued
						// just above, so the operator must enter a new ID.
						UniqueModuleId = "";
						IsTestRunning = false;
						// Moves TestRunning to Configured, whose entry action immediately fires
						// EnterId or IdNotRequired.
						_stateMachine.Fire(Trigger.StopTest);
					}
				},
				token
			);
		}
		/// <summary>
		/// Declared unsafe because the ImageCaptured handler takes a raw image pointer; each
		/// handler added here is removed in DisconnectEventHandlers.
		/// </summary>
		private unsafe void ConnectEventHandlers(ISequencer sequencer)
		{
			sequencer.TextMessage += this.HandleTextMessage;
			sequencer.CapacitancePaintedImageUpdatedPixels += SequencerOnCapacitancePaintedImageUpdatedPixels;
			sequencer.TestUserFeedbackEvent += TestUserFeedbackEvent;
			sequencer.ImageCaptured += SequencerOnImageCaptured;
			sequencer.AfdValuesReceived += SequencerOnAfdValuesReceived;
			sequencer.TestStarted += this.HandleTestStarted;
			sequencer.TestEnded += HandleTestEnded;
			sequencer.FixtureControlWait += HandleFixtureControlWaitEvent;
			sequencer.UserAction += OnUserAction;
		}

		private unsafe void DisconnectEventHandlers(ISequencer sequencer)
		{
			sequencer.TextMessage -= this.HandleTextMessage;
			sequencer.CapacitancePaintedImageUpdatedPixels -= SequencerOnCapacitancePaintedImageUpdatedPixels;
			sequencer.TestUserFeedbackEvent -= TestUserFeedbackEvent;
			sequencer.ImageCaptured -= this.SequencerOnImageCaptured;
			sequencer.AfdValuesReceived -= this.SequencerOnAfdValuesReceived;
			sequencer.TestStarted -= this.HandleTestStarted;
			sequencer.TestEnded -= this.HandleTestEnded;
			sequencer.FixtureControlWait -= this.HandleFixtureControlWaitEvent;
			sequencer.UserAction -= this.OnUserAction;
		}

		/// <summary>
		/// The run proceeds after StartTest is fired whether or not the machine accepted the
		/// transition; RunTestAsync uses only the token.
		/// </summary>
		private async void OnRunTest()
		{
			_stateMachine.Fire(Trigger.StartTest);

			// A cancelled source is disposed and replaced, so a new run never starts with a token
			// that is already cancelled.
			if (_cancellationTokenSource == null || _cancellationTokenSource.IsCancellationRequested)
			{
				_cancellationTokenSource?.Dispose();
				_cancellationTokenSource = new CancellationTokenSource();
			}

			ClearPreviousStatus();
			await RunTestAsync(_cancellationTokenSource.Token);
		}

		private void OnUserAction(string text, string serialnumber, TypeOfMessage typeofmessage)
		{
			_dispatcher.CheckRunAsync(() => UserAction = text);
		}

		private void ClearTestSimpleStatus()
		{
			_dispatcher.CheckRunAsync(() =>
			{
				foreach (var test in ExecutingTests)
				{
					test.Status = ExecutingTestStatus.NotRun;
				}

				SelectedExecutingTest = null;
			});
		}

		private void ExtractTestsToRun()
		{
			ExecutingTests.Clear();
			// Enum.GetValues returns values in ascending numeric order, so the two kept sequence
			// types are listed in that order, not the order of filteredTypes.
			var sequenceTypes = Enum.GetValues(typeof(SequenceType));
			var filteredTypes = new[] {SequenceType.CustomerTests, SequenceType.ControlTests};
			var types = sequenceTypes
				.OfType<SequenceType>()
				.Where(type => filteredTypes.Contains(type));

			foreach (var type in types)
			{
				// Sequence types the device does not define are skipped, so a device with neither
				// sequence yields an empty list.
				if (!ConnectedDevice.SequenceControlTests.ContainsKey(type))
				{
					continue;
				}

				// TestName is null when an item has no Class; such entries never match the names
				// that TestStarted or TestEnded report.
				var testList = ConnectedDevice.SequenceControlTests[type].Items
					.Select(testItem => new {Name = testItem.ItemName, TestName = testItem.Class?.Name});

				foreach (var test in testList)
				{
					// Each entry is added through the dispatcher because ExecutingTests is bound
					// to the UI.
					_dispatcher.CheckRunAsync(() =>
						ExecutingTests.Add(new ExecutingTestViewModel(test.Name, test.TestName,
							ExecutingTestStatus.NotRun)));
				}
			}
		}

		private void UpdateRunTestEnabled(bool enabled)
		{
			_dispatcher.CheckRunAsync(() =>
			{
				IsRunTestEnabled = enabled;
				_runTestRelayCommand.RaiseCanExecuteChanged();
			});
		}

		private void UpdateCancelTestEnabled(bool enabled)
		{
			_dispatcher.CheckRunAsync(() =>
			{
				IsCancelTestEnabled = enabled;
				_cancelTestRelayCommand.RaiseCanExecuteChanged();
			});
		}

		/// <summary>
		/// An invalid pattern is logged and leaves the filter null rather than throwing, so a bad
		/// configuration appears as a validation message.
		/// </summary>
		private void SetUserInputFilter(string userInputFilter)
		{
			try
			{
				_userInputFilter = new Regex(userInputFilter);
			}
			catch (Exception exception)
			{
				_log.Debug("Error parsing regular expression", exception);
				_userInputFilter = null;
			}
		}

		/// <summary>
		/// Checks run in order and the first failure wins: empty or whitespace, then illegal
		/// characters, then a missing filter, then the configured filter. ModuleIdError is written
		/// only on failure, so a valid ID leaves the last message in place.
		/// </summary>
		private bool ValidateUniqueModuleId(string uniqueModuleId)
		{
			if (!HasUniqueModuleId(uniqueModuleId))
			{
				ModuleIdError = "The unique module id must be at least one character.";
				return false;
			}

			if (_illegalUniqueModulePattern.IsMatch(uniqueModuleId))
			{
				ModuleIdError = "The allowed characters of an Unique Module ID are A-Z, a-z, 0-9, _ and .";
				return false;
			}

			if (_userInputFilter == null)
			{
				ModuleIdError = "The UserInputFilter defined in TestStationConfiuration.xml is malformed.\r\n" +
								"Set <UserInputFilter>.*</UserInputFilter> to restore the default behaviour.";
				return false;
			}

			// IsMatch is not anchored, so a filter such as "[0-9]" accepts any ID that contains a
			// digit anywhere.
			if (!_userInputFilter.IsMatch(uniqueModuleId))
			{
				ModuleIdError = "Illegal characters found.\r\n" +
								"The UserInputFilter defined in TestStationConfiuration.xml does not allow this input.";
				return false;
			}

			return true;
		}

		private bool HasUniqueModuleId(string uniqueModuleId)
		{
			return !String.IsNullOrWhiteSpace(uniqueModuleId);
		}

		/// <summary>
		/// Only the WaitForInsertedFinger wait switches TestStatus to Running; other wait events
		/// only update FixtureStatus.
		/// </summary>
		private void HandleFixtureControlWaitEvent(string serialnumber, FixtureControlWaitEvent fixtureControlWaitEvent)
		{
			FixtureStatus = fixtureControlWaitEvent;
			if (FixtureControlWaitEvent.WaitForInsertedFinger == fixtureControlWaitEvent)
			{
				TestStatus = TestStatus.Running;
			}
		}

		/// <summary>
		/// Runs on the sequencer's thread; UserAction is set directly here, while OnUserAction
		/// routes through the dispatcher.
		/// </summary>
		private void HandleTestEnded(string serialnumber, string testName, TestMethodConclusion testResult)
		{
			UpdateRunTestEnabled(true);
			UpdateCancelTestEnabled(false);

			// "TestCapacitance" is matched ignoring case, while the sense-touch check is a
			// case-sensitive prefix test, so "TestSenseTouchLow" shows the sense-touch panel.
			if (string.Equals("TestCapacitance", testName, StringComparison.OrdinalIgnoreCase))
			{
				CapacitanceEnded();
			}
			else if(testName.StartsWith("TestSenseTouch"))
			{
				SenseTouchEnded();
			}

			UpdateExecutingTestStatus(testName, testResult);
			UserAction = string.Empty;
		}

		/// <summary>
		/// Only an entry in the Running state is updated. With two entries named "A", the first end
		/// updates whichever "A" was marked Running first.
		/// </summary>
		private void UpdateExecutingTestStatus(string testName, TestMethodConclusion testResult)
		{
			_dispatcher.CheckRunAsync(()=>
			{
				var testRunning = ExecutingTests.FirstOrDefault(test =>
					string.Compare(test.TestName, testName, StringComparison.CurrentCultureIgnoreCase) == 0
					&& test.Status == ExecutingTestStatus.Running);
				if (testRunning == null) return; 

				testRunning.UpdateStatusFromConclusion(testResult);
			});
		}

		private void UpdateRunningExecutingTest(string testName)
		{
			_dispatcher.CheckRunAsync(() =>
			{
				// Takes the first NotRun entry with that name, so repeated starts of the same test
				// advance through duplicate entries in list order.
				var testRunning = ExecutingTests.FirstOrDefault(test =>
					string.Compare(test.TestName, testName, StringComparison.CurrentCultureIgnoreCase) == 0
					&& test.Status == ExecutingTestStatus.NotRun);
				if (testRunning != null)
				{
					testRunning.Status = ExecutingTestStatus.Running;
					SelectedExecutingTest = testRunning;
				}
			});
		}

		/// <summary>
		/// Run is disabled and Cancel enabled at the start of each individual test; HandleTestEnded
		/// reverses this at its end.
		/// </summary>
		private void HandleTestStarted(string serialnumber, string testName)
		{
			UpdateRunTestEnabled(false);
			UpdateCancelTestEnabled(true);

			if (String.Equals("TestCapacitance", testName, StringComparison.OrdinalIgnoreCase))
			{
				CapacitanceStarted();
			}
			else if (testName.StartsWith("TestSenseTouch"))
			{
				SenseTouchStarted();
			}

			UpdateRunningExecutingTest(testName);
		}

		private void SenseTouchStarted()
		{
			IsCapacitanceUiVisible = true;
			CapacitanceText = "Sense Touch value (0 - 255)";
		}

		private void CapacitanceStarted()
		{
			IsCapacitanceUiVisible = true;
			CapacitanceText = "Updated Pixels";
		}

		private void SenseTouchEnded()
		{
			IsCapacitanceUiVisible = false;
		}
		private void CapacitanceEnded()
		{
			IsCapacitanceUiVisible = false;
		}

		/// <summary>
		/// HasModuleIdErrors is cleared first, so when ID entry is disabled the setter never
		/// reports errors and never stores input.
		/// </summary>
		private void SetAndValidateUniqueModelId(string value)
		{
			HasModuleIdErrors = false;

			if (!IsUniqueModelIdEnabled) return;

			HasModuleIdErrors = !ValidateUniqueModuleId(value);
			// Run is enabled exactly when the ID is valid. ConnectedDevice.IdUserInput is stored
			// even when invalid, so the getter shows what the operator typed.
			UpdateRunTestEnabled(!HasModuleIdErrors);
			ConnectedDevice.IdUserInput = value;
		}

		private void SequencerOnAfdValuesReceived(string serialnumber, int threshold, AnalogFingerCalibration values)
		{
			ImageControlViewModel.Configure(threshold, values);
		}

		/// <summary>
		/// The image pointer is read synchronously inside this handler; only the UI update is
		/// deferred to the dispatcher.
		/// </summary>
		private unsafe void SequencerOnImageCaptured(string serialnumber, DravolixImage* fpcimage, TestImageType testimagetype)
		{
			if (testimagetype == TestImageType.Capacitance || testimagetype == TestImageType.DriveValues)
			{
				// Capacitance and drive-value images are converted to a red/green bitmap before
				// the handler returns; other image types use DravolixBitmap.
				var redgreenBitmap = _redGreenImageCreator.ConvertUnmanagedArrayToRedGreen(fpcimage->buffer, (int)fpcimage->format.width, (int)fpcimage->format.height);

				_dispatcher.CheckRunAsync(() =>
				{
					// The red/green bitmap is disposed after it is converted, inside the same
					// dispatcher action.
					using (redgreenBitmap) ImageControlViewModel.SetImage(ToBitmapImage(redgreenBitmap));
				});
			}
			else
			{

				var dravolixBitmap = new DravolixBitmap(fpcimage);
				_dispatcher.CheckRunAsync(() => ImageControlViewModel.SetImage(
					dravolixBitmap.ToWriteableBitmap()));
			}
		}

		/// <summary>
		/// Runs on the sequencer's thread and returns the operator's decision to the sequencer,
		/// blocking it until GetUserFeedback completes.
		/// </summary>
		private UserDecision TestUserFeedbackEvent(string serialnumber, UserFeedback userfeedback)
		{
			UserAction = userfeedback.MessageToUser;

			return GetUserFeedback(userfeedback);
		}

		private void SequencerOnCapacitancePaintedImageUpdatedPixels(int value, string serialnumber)
		{
			this.UpdatedPixelValue = value.ToString();
		}

		private void HandleTextMessage(string text, string serialnumber, TypeOfMessage typeofmessage)
		{
			_dispatcher.CheckRunAsync(() => Messages.Add(new TextMessage(text, typeofmessage)));
		}

		private UserDecision GetUserFeedback(UserFeedback userFeedback)
		{
			// Resetting before showing the prompt keeps an earlier Approve or Reject click from
			// answering this request.
			_decisionCompleted.Reset();
			this.IsApproveRejectUiVisible = true;
			this.ApproveRejectMessage = userFeedback.MessageToUser;

			UserDecision decision;
			// WaitOne returns false when MaxWaitTime passes with no click, which gives Timeout;
			// otherwise the stored flag maps to Accept or Reject.
			if (this._decisionCompleted.WaitOne(userFeedback.MaxWaitTime))
			{
				decision = this._decision ? UserDecision.Accept : UserDecision.Reject;
			}
			else
			{
				decision = UserDecision.Timeout;
			}

			this.IsApproveRejectUiVisible = false;
			return decision;
		}

		/// <summary>
		/// Transitions can be raised from pool threads, so MachineState is updated through the
		/// dispatcher.
		/// </summary>
		private void OnStateChanged(StateMachine<State, Trigger>.Transition transition)
		{
			_dispatcher.CheckRunAsync(() => MachineState = transition.Destination);
		}

		private void InitializeStateMachine()
		{
			_stateMachine = new StateMachine<State, Trigger>(State.Unconfigured);
			// Replaces Stateless's default of throwing on a trigger the current state does not
			// permit, so such triggers are ignored.
			_stateMachine.OnUnhandledTrigger((state, trigger) =>
			{
				// do nothing
			});
			_stateMachine.OnTransitioned(OnStateChanged);
			_stateMachine.Configure(State.Unconfigured)
				.Permit(Trigger.Configured, State.Configured);
			// Configured is only a pass-through: its entry action immediately fires EnterId when
			// ID entry is enabled and IdNotRequired otherwise.
			_stateMachine.Configure(State.Configured)
				.Permit(Trigger.EnterId, State.InputId)
				.Permit(Trigger.IdNotRequired, State.WaitForStartTest)
				.OnEntry(() =>
				{
					_stateMachine.Fire(IsUniqueModelIdEnabled ? Trigger.EnterId : Trigger.IdNotRequired);
				});
			// StartTest leaves InputId only while the current ID passes ValidateUniqueModuleId,
			// which also updates ModuleIdError.
			_stateMachine.Configure(State.InputId)
				.PermitIf(Trigger.StartTest,
					State.TestRunning,
					() => ValidateUniqueModuleId(UniqueModuleId));
			_stateMachine.Configure(State.WaitForStartTest)
				.Permit(Trigger.StartTest, State.TestRunning);
			// Only StopTest leaves TestRunning, and it re-enters Configured so its entry action
			// chooses the next waiting state again.
			_stateMachine.Configure(State.TestRunning)
				.Permit(Trigger.StopTest, State.Configured);
		}

		/// <summary>
		/// Converts a GDI+ image to a WPF BitmapImage by encoding it as PNG in memory.
		/// </summary>
		private static BitmapImage ToBitmapImage(Image image)
		{
			if (image == null) throw new ArgumentNullException(nameof(image));

			using (var memoryStream = new MemoryStream())
			{
				image.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
				// Rewinding is needed because Save leaves the position at the end, and the decoder
				// would read nothing.
				memoryStream.Position = 0;

				var bitmapImage = new BitmapImage();
				bitmapImage.BeginInit();
				bitmapImage.StreamSource = memoryStream;
				// OnLoad makes EndInit decode the whole stream immediately, so the BitmapImage
				// stays usable after the using block disposes the stream.
				bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
				bitmapImage.EndInit();

				return bitmapImage;
			}
		}
	}
}
