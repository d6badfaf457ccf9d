/*
 * Runs the main window of a module test station, which configures the station, opens the sensor
 * devices and runs one test sequence per device. A configuration dialog builds a
 * StationConfiguration, and a background thread then parses the sequence files and creates a
 * ConnectedDevice, a SensorUserControl and an open device port for each chosen device. Each
 * device/control pair is kept in one shared dictionary, and serial numbers passed by sequencer
 * callbacks are matched against it to route messages, images and prompts to the right control.
 * Each test runs on its own thread, so every method that touches WPF elements either runs on the
 * UI thread or marshals itself through the Dispatcher.
 */
using ModuleTestTool.Control;
using ModuleTestTool.Control.Interface;
using ModuleTestTool.Data;
using ModuleTestTool.Helpers;
using ModuleTestTool.ImageHandler;
using Logger;
using Logger.Log4Net;
using SensorApiNet;
using SensorApiNet.Interface;
using SensorApiNet.Model;
using SensorApiNet.Model.Interface;
using Sequencer.Data;
using Sequencer.Enums;
using Sequencer.Models;
using Sequencer.Models.Interface;
using Shared.Enums;
using Shared.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using TestsModule.Enums;

namespace ModuleTestTool.Views
{
    public partial class ModuleTestToolGui
    {
        private readonly ILog _log;
        /// <summary>
        /// Read once when the station is configured and again at the start of every test run, so
        /// each sequencer gets the configuration as it stands in the file at that moment.
        /// </summary>
        private readonly TestStationConfigurationHandler _testStationConfigurationHandler;
        /// <summary>
        /// Maps each device to its on-screen control. Background threads read and fill it
        /// concurrently, and ConcurrentDictionary allows enumeration while another thread adds or
        /// clears entries. Lookups in either direction are linear scans, and only
        /// RefreshConnectedDeviceList rebuilds it.
        /// </summary>
        private readonly ConcurrentDictionary<ConnectedDevice, SensorUserControl> _controlList = new ConcurrentDictionary<ConnectedDevice, SensorUserControl>();
        /// <summary>
        /// Turns a SensorApiException into user text and a PortIsLikelyOpened hint, which decides
        /// whether a failed open must still be closed later.
        /// </summary>
        private readonly ISensorApiExceptionInterpreter _sensorApiExceptionInterpreter = new SensorApiExceptionInterpreter();

        public ModuleTestToolGui()
        {
            // The log and configuration handler are created before InitializeComponent so that
            // both exist even if the window closes straight away below.
            _log = new Log();
            _testStationConfigurationHandler = new TestStationConfigurationHandler(_log);
            InitializeComponent();

            // A second instance closes its window and returns before any event is wired up or any
            // device is opened.
            if (CommonHelper.ProgramAlreadyStarted())
            {
                MessageBox.Show("Program already started. Can only run 1 instance of the program.");
                Close();
                return;
            }

            MainWindow.Title = MainWindow.Title + " " + CommonHelper.Version;
            MainControl.StartAllTestsEvent += StartAllTests;
            MainControl.SetupStationEvent += SetupStation;
            _log.Info("Module Test Tool Started",".ctor");
            // Shows the configuration dialog at start-up, so the station is configured before any
            // test can run.
            RefreshStationConfiguration();
        }

        /// <summary>
        /// Asks the user for a station configuration and, if one is given, rebuilds the device list
        /// on a background thread. A cancelled dialog keeps the devices already shown and disables
        /// "run all" only when no device controls exist yet.
        /// </summary>
        private void RefreshStationConfiguration()
        {
            var stationConfiguration = GetStationConfiguration();
            if (stationConfiguration == null)
            {
                if (!_controlList.Any())
                {
                    MainControl.DisableRunAllTest();
                }
                return;
            }

            StartThreadRefreshConnectedDeviceList(stationConfiguration);
        }

        /// <summary>
        /// A configured station cannot be changed while any control reports Running, because
        /// rebuilding the device list clears and closes devices that a test thread may still be
        /// using.
        /// </summary>
        private void SetupStation(object sender, EventArgs e)
        {
            if (IsAnyTestsRuning())
            {
                var textMessage = "Station can not be configured while tests are running.";
                MessageBox.Show(textMessage);
                _log.Info(textMessage, "SetupStation");
                return;
            }
            RefreshStationConfiguration();
        }

        /// <summary>
        /// Closes only devices marked Opened and clears the flag, so a second call, for example on
        /// window close after a refresh, does not close the same port twice. Devices whose open
        /// failed but that the interpreter judged likely open are also closed here.
        /// </summary>
        private void CloseAndShutdownAllPorts()
        {
            _log.Info("CloseAndShutdownAllPorts", "CloseAndShutdownAllPorts");

            foreach (var keyValue in _controlList)
            {
                if (keyValue.Key.Opened)
                {
                    keyValue.Key.Sensor.Close();
                    keyValue.Key.Opened = false;
                }
            }
        }

        /// <summary>
        /// Shows the modal configuration dialog with the GUI disabled and returns null when the
        /// dialog result is not true (cancelled or closed). The configuration file is read before
        /// the dialog to fill its sequence list, and read again afterwards so the GPIO setup and
        /// identification come from the file as it is after the dialog closes.
        /// </summary>
        private StationConfiguration GetStationConfiguration()
        {
            EnableGui(false);

            StationConfiguration stationConfiguration = null;

            var testStationConfiguration = _testStationConfigurationHandler.Read();

            var configureTestStation = new ConfigureTestStation(
               _log,
               testStationConfiguration.ControlSequences.Items,
               testStationConfiguration.ControlSequences.SelectedSequence);

            var dialogresult = configureTestStation.ShowDialog();

            if (dialogresult == true)
            {
                _log.Info("GetStationConfiguration", "GetStationConfiguration");

                testStationConfiguration = _testStationConfigurationHandler.Read();

                // The red line is always an output. Green becomes an input when GndSensControl is
                // set and yellow when VddOtpControl is set. With neither set, all three lines are
                // outputs.
                var sapiGpioSetup = new SensorApiNet.Structs.SapiGpioSetup_t
                {
                    red_dir = SensorApiNet.Enums.SapiGpioDirection.Output,
                    green_dir = testStationConfiguration.OtpConfiguration.GndSensControl ? SensorApiNet.Enums.SapiGpioDirection.Input : SensorApiNet.Enums.SapiGpioDirection.Output,
                    yellow_dir = testStationConfiguration.OtpConfiguration.VddOtpControl ? SensorApiNet.Enums.SapiGpioDirection.Input : SensorApiNet.Enums.SapiGpioDirection.Output,
                };

                stationConfiguration = new StationConfiguration(
                   configureTestStation.DevicesToExport,
                   configureTestStation.ProductConfigurationUnderTest,
                   testStationConfiguration.Identification,
                   sapiGpioSetup,
                   configureTestStation.ProductionMode,
                   configureTestStation.GetSequenceFileName(),
                   configureTestStation.GetControlSequencePath(),
                   configureTestStation.GetFixtureControlDllPath(),
                   configureTestStation.SelectedSequence.Content.ToString());
            }

            EnableGui(true);

            return stationConfiguration;
        }

        /// <summary>
        /// Runs on the UI thread, so it sets the product and sequence labels directly before it
        /// hands the slow device setup to a background thread.
        /// </summary>
        private void StartThreadRefreshConnectedDeviceList(StationConfiguration stationConfiguration)
        {
            MainControl.ProductUnderTest = stationConfiguration.ProductConfiguration.GetDescription();
            MainControl.SelectedSequenceUnderTest = stationConfiguration.SelectedSequence;

            var refreshConnectedDeviceListThread = new Thread(() => RefreshConnectedDeviceList(stationConfiguration))
            {
                Name = "Refresh Connected Device List"
            };
            refreshConnectedDeviceListThread.Start();
        }

        /// <summary>
        /// Parses one sequence file into test items and loads each item's parameter content before
        /// returning them. The parsers share one XmlHelper.
        /// </summary>
        private static TestItems GetTestItemsAndLoadContent(string sequenceFileName)
        {
            var xmlHelper = new XmlHelper();
            var testXmlParser = new TestXmlParser(xmlHelper);
            var sequenceXmlParser = new SequenceXmlParser(xmlHelper, testXmlParser);

            ITestParameterContentLoader testParameterContentLoader = new TestParameterContentLoader();

            var testItems = sequenceXmlParser.Parse(sequenceFileName);
            testParameterContentLoader.Load(testItems);

            return testItems;
        }

        /// <summary>
        /// Parses a sequence-control file into test items keyed by SequenceType and loads the
        /// parameter content for every entry. Parser exceptions are not caught here and reach the
        /// handlers in RefreshConnectedDeviceList.
        /// </summary>
        private static Dictionary<SequenceType, TestItems> GetSequnceControlTestItemsAndLoadContent(string sequenceFileName)
        {
            var xmlHelper = new XmlHelper();
            ISequenceXmlParser sequenceXmlParser = new SequenceXmlParser(xmlHelper, new TestXmlParser(xmlHelper));
            ISequenceControlXmlParser sequencerControlXmlParser = new SequenceControlXmlParser(xmlHelper, sequenceXmlParser);
            ITestParameterContentLoader testParameterContentLoader = new TestParameterContentLoader();

            var dictionary = sequencerControlXmlParser.Parse(sequenceFileName);

            foreach (var testItems in dictionary.Values)
            {
                testParameterContentLoader.Load(testItems);
            }

            return dictionary;
        }

        /// <summary>
        /// Runs on a background thread. It tears down the previous devices, parses both sequence
        /// files, then creates, shows and opens each configured device in turn. The old controls
        /// are removed before the ports are closed and the dictionary is cleared, so no stale
        /// control is left that maps to a closed device.
        /// </summary>
        private void RefreshConnectedDeviceList(StationConfiguration stationConfiguration)
        {
            EnableGui(false);
            ClearItemsControlSensor();
            CloseAndShutdownAllPorts();

            _controlList.Clear();

            try
            {
                // Both files are parsed before any device is created, so a file or parse error
                // leaves the device list empty rather than half built.
                var dictonary = GetSequnceControlTestItemsAndLoadContent(stationConfiguration.SequenceControlFileName);
                // The main sequence file sets the Sequence entry and replaces any Sequence entry
                // that came from the sequence-control file. Every device shares this one
                // dictionary.
                dictonary[SequenceType.Sequence] = GetTestItemsAndLoadContent(stationConfiguration.SequenceFileName);
               
                foreach (var fpcDevice in stationConfiguration.DevicesToUse)
                {
                    // Each device gets its own SensorApi whose native layer depends on the device
                    // type. An unknown type throws ArgumentOutOfRangeException, which the general
                    // catch below handles, and any devices added before it stay in the list.
                    var sapi = new SensorApi(GetSensorNativeImplementation(fpcDevice.Type), new CompanionChipConverter(), _log);
                    ConnectedDevice connectedDevice = new ConnectedDevice(sapi,
                        fpcDevice.SerialNumber,
                        fpcDevice.Type,
                        stationConfiguration.ProductConfiguration,
                        stationConfiguration.ProductionMode,
                        stationConfiguration.IdentificationConfiguration.UniqueModuleIdSetting,
                        stationConfiguration.OtpConfiguration,
                        dictonary,
                        stationConfiguration.FixtureControlDllPath);

                    // With more than one device the control is built in its multi-sensor form,
                    // because the flag is passed to SensorUserControl negated.
                    var sensorUserControl = AddSensorControl(fpcDevice.SerialNumber, stationConfiguration.IdentificationConfiguration, stationConfiguration.DevicesToUse.Count > 1);
                    // The pair is stored before the control is shown and before the open is tried,
                    // so a device that fails to open still appears with its warning and is
                    // included in EnableGui and "run all".
                    _controlList.TryAdd(connectedDevice, sensorUserControl);
                    AddSensorControlToItemControl(sensorUserControl);

                    try
                    {
                        // The OpenDevice overload that takes the OtpConfiguration GPIO setup is
                        // used when the green or yellow direction there is Input. Otherwise the
                        // plain overload is used.
                        if (stationConfiguration.OtpConfiguration.green_dir == SensorApiNet.Enums.SapiGpioDirection.Input ||
                        stationConfiguration.OtpConfiguration.yellow_dir == SensorApiNet.Enums.SapiGpioDirection.Input)
                        {
                            sapi.OpenDevice(fpcDevice.SerialNumber, stationConfiguration.OtpConfiguration);
                        }
                        else
                        {
                            sapi.OpenDevice(fpcDevice.SerialNumber);
                        }

                        connectedDevice.Opened = true;
                    }
                    catch (SensorApiNet.Exception.SensorApiException sensorApiException)
                    {
                        var errorInformation = _sensorApiExceptionInterpreter.CreateErrorInformation(sensorApiException);
                        sensorUserControl.AddToLog(errorInformation.UserText + " " + connectedDevice.SerialNumber, TypeOfMessage.Warning);
                        connectedDevice.Opened = errorInformation.PortIsLikelyOpened;
                    }
                }

                EnableGui(true);
            }
            catch (FileNotFoundException e)
            {
                MessageBox.Show(e.Message);
                EnableGui(true);
                MainControl.DisableRunAllTest();
            }
            catch (System.Xml.XmlException e)
            {
                ShowParsingErrorMessage(e);
            }
            catch (InvalidOperationException e)
            {
                ShowParsingErrorMessage(e);
            }
            catch(Exception e)
            {
                MessageBox.Show("Unknown error.\r\n" + e.Message + "\r\n\r\nCheck that the configuration files are correctly written.", "Unexpected error ");
                EnableGui(true);
                MainControl.DisableRunAllTest();
            }
        }

        /// <summary>
        /// Picks the native sensor implementation for a device type. Each of the three known types
        /// maps to its own class, and any other value throws.
        /// </summary>
        private ISensorApiNative GetSensorNativeImplementation(SensorApiNet.Enums.FpcDeviceType type)
        {
            switch (type)
            {
                case SensorApiNet.Enums.FpcDeviceType.SensorControllerUpDown:
                    return new SensorApiNativeDesktop();
                case SensorApiNet.Enums.FpcDeviceType.SensorControllerUpDownAPI2:
                    return new SensorApiNativeSensorController();
                case SensorApiNet.Enums.FpcDeviceType.MtcUpDown:
                    return new SensorApiNativeMtc();
                default:
                    throw new ArgumentOutOfRangeException(string.Format("Unknown value for {0} : {1}", nameof(type), type));
            }
        }

        /// <summary>
        /// Shows the parse error, adding the inner exception's message when there is one, since
        /// parser failures often carry the detail there. It then leaves the GUI enabled but blocks
        /// "run all".
        /// </summary>
        private void ShowParsingErrorMessage(Exception exception)
        {
            var errorMessage = "Failed to parse the file.\r\n" + exception.Message + "\r\n\r\nFix error or restore the original file.\r\n\r\n";

            if(exception.InnerException != null)
            {
                errorMessage += $"Inner exception: {exception.InnerException.Message}";
            }
            MessageBox.Show(errorMessage);

            EnableGui(true);

            MainControl.DisableRunAllTest();
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it queues itself with BeginInvoke and
        /// returns at once, so the change takes effect later. Disabling shows the busy animation
        /// and enabling hides it. Only controls already in the dictionary when the call runs are
        /// affected.
        /// </summary>
        public void EnableGui(bool enableGui)
        {
            if (CheckAccess())
            {
                ShowBusyAnimation(!enableGui);
                MainControl.EnableGui(enableGui);

                foreach (var keyValue in _controlList)
                {
                    keyValue.Value.EnableGui(enableGui);
                }
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() => EnableGui(enableGui)));
            }
        }

        /// <summary>
        /// Off the UI thread this uses a blocking Invoke, so the list is empty before the caller
        /// goes on to add new controls.
        /// </summary>
        private void ClearItemsControlSensor()
        {
            if (CheckAccess())
            {
                ItemsControlSensor.Items.Clear();
            }
            else
            {
                Dispatcher.Invoke(new Action(ClearItemsControlSensor));
            }
        }

        /// <summary>
        /// The control has to be created on the UI thread. Invoke blocks until the lambda has run,
        /// so the local variable is set before it is returned to the background caller.
        /// </summary>
        private SensorUserControl AddSensorControl(string serialNumber, IdentificationConfiguration identificationConfiguration, bool useMultipleSensorControls)
        {
            SensorUserControl sensorUserControl = null;

            if (CheckAccess())
            {
                sensorUserControl = new SensorUserControl(serialNumber, identificationConfiguration, !useMultipleSensorControls);
                sensorUserControl.StartTestEvent += StartTest;
                sensorUserControl.CancelEvent += CancelTest;
            }
            else
            {
                // Each new control's start and cancel events are wired to this window, which later
                // finds the matching device by reference in the dictionary.
                Dispatcher.Invoke(new Action(() =>
                {
                    sensorUserControl = new SensorUserControl(serialNumber, identificationConfiguration, !useMultipleSensorControls);
                    sensorUserControl.StartTestEvent += StartTest;
                    sensorUserControl.CancelEvent += CancelTest;
                }));
            }

            return sensorUserControl;
        }

        private void AddSensorControlToItemControl(SensorUserControl sensorUserControl)
        {
            if (CheckAccess())
            {
                ItemsControlSensor.Items.Add(sensorUserControl);
            }
            else
            {
                Dispatcher.Invoke(new Action(() => AddSensorControlToItemControl(sensorUserControl)));
            }
        }

        /// <summary>
        /// Cancel reaches the device that is paired with the sending control. A control that is no
        /// longer in the dictionary yields null.
        /// </summary>
        private void CancelTest(object sender, EventArgs e)
        {
            var connectedDevice = GetConnectedDeviceFromControlList((SensorUserControl)sender);
            connectedDevice.Cancel();
        }

        /// <summary>
        /// The ID the user entered is copied to the device before the thread starts, so the
        /// sequencer sees the value as it was when Start was pressed.
        /// </summary>
        private void StartTest(object sender, EventArgs args)
        {
            var sensorUserControl = (SensorUserControl)sender;
            var connectedDevice = GetConnectedDeviceFromControlList(sensorUserControl);
            connectedDevice.IdUserInput = sensorUserControl.IdUserInput;
            StartTestInThread(connectedDevice, sensorUserControl);
        }

        /// <summary>
        /// Each test gets its own named thread, so several devices can test at once and the UI
        /// thread is never blocked by a sequence.
        /// </summary>
        private void StartTestInThread(ConnectedDevice connectedDevice, SensorUserControl sensorUserControl)
        {
            var startTestThread = new Thread(() => RunTest(connectedDevice, sensorUserControl))
            {
                Name = "Test " + connectedDevice.SerialNumber
            };
            startTestThread.Start();
        }

        private void ShowBusyAnimation(bool show)
        {
            if (CheckAccess())
            {
                if (show)
                {
                    BusyAnim.Visibility = Visibility.Visible;
                }
                else
                {
                    BusyAnim.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() => ShowBusyAnimation(show)));
            }
        }

        /// <summary>
        /// Runs one full sequence on a test thread and reports pass or fail to the control. Any
        /// exception counts as a failed test. Cancel is allowed only between EnableCancel and the
        /// finally block, and the result is shown only after cancel has been disabled again.
        /// </summary>
        private unsafe void RunTest(ConnectedDevice connectedDevice, SensorUserControl sensorUserControl)
        {
            sensorUserControl.TestStatus = TestStatus.NoPreviousTest;
            var testOk = false;
            try
            {
                // A new sequencer and a fresh configuration read are used for every run. Its event
                // handlers find their control by serial number and are not shared between runs.
                var sequencerConfiguration = _testStationConfigurationHandler.Read();
                var sequencer = new Sequencer.Models.Sequencer(connectedDevice, sequencerConfiguration);
                sequencer.TextMessage += HandleTextMessage;
                sequencer.CapacitancePaintedImageUpdatedPixels += SequencerOnCapacitancePaintedImageUpdatedPixels;
                sequencer.TestUserFeedbackEvent += TestUserFeedbackEvent;
                sequencer.ImageCaptured += SequencerOnImageCaptured;
                sequencer.AfdValuesReceived += SequencerOnAfdValuesReceived;
                sequencer.TestStarted += HandleTestStarted;
                sequencer.TestEnded += HandleTestEnded;
                sequencer.FixtureControlWait += HandleFixtureControlWaitEvent;

                sensorUserControl.EnableCancel();
                testOk = sequencer.Start();
            }
            catch (UnauthorizedAccessException e)
            {
                MessageBox.Show(e.Message, "Cannot access the installation folder. Please check your write privileges.");
                HandleTextMessage(e.Message, connectedDevice.SerialNumber,TypeOfMessage.Error);
                testOk = false;
            }
            catch (TestReportFolderException e)
            {
                MessageBox.Show(e.Message, "There was an error writing to the test report folder.");
                HandleTextMessage(e.Message, connectedDevice.SerialNumber,TypeOfMessage.Error);
                testOk = false;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Could not create sequencer.");
                HandleTextMessage("Could not create sequencer. Exception: " + e, connectedDevice.SerialNumber,TypeOfMessage.Error);
                testOk = false;
            }
            finally
            {
                sensorUserControl.DisableCancel();
            }
            sensorUserControl.UpdateTestResult(testOk);
        }

        /// <summary>
        /// Called by the sequencer when a test needs an operator decision. The answer the control
        /// returns is passed straight back to the sequencer as the UserDecision.
        /// </summary>
        private UserDecision TestUserFeedbackEvent(string serialNumber, TestsModule.Data.UserFeedback userFeedback)
        {
            var sensorUserControl = GetSensorUserControlFromControlList(serialNumber);

            return sensorUserControl.GetUserFeedback(userFeedback);
        }

        /// <summary>
        /// Every listed image type except CapturedCapacitanceImage updates the image shown on the
        /// control. Capacitance images go to a separate handler, and types not listed are ignored.
        /// </summary>
        private unsafe void SequencerOnImageCaptured(string serialNumber, FpcCCore.FpcImage* image, TestImageType testImageType)
        {
            var sensorUserControl = GetSensorUserControlFromControlList(serialNumber);

            switch (testImageType)
            {
                case TestImageType.HistogramNormalizationFrame:
                    sensorUserControl.UpdateImage(image);
                    break;

                case TestImageType.CaptureIqPreImage:
                    sensorUserControl.UpdateImage(image);
                    break;

                case TestImageType.ConsoleTestImage:
                    sensorUserControl.UpdateImage(image);
                    break;

                case TestImageType.CaptureIqImage:
                    sensorUserControl.UpdateImage(image);
                    break;

                case TestImageType.TestImage:
                    sensorUserControl.UpdateImage(image);
                    break;

                case TestImageType.CapturedCapacitanceImage:
                    sensorUserControl.CapacitanceImageCaptured(image);
                    break;

                case TestImageType.AFD:
                    sensorUserControl.UpdateImage(image);
                    break;

                case TestImageType.SwipeHisto:
                    sensorUserControl.UpdateImage(image);
                    break;

                case TestImageType.Color:
                    sensorUserControl.UpdateImage(image);
                    break;

                case TestImageType.FrameSetRadiusPass:
                    sensorUserControl.UpdateImage(image);
                    break;

                case TestImageType.FrameSetRadiusFail:
                    sensorUserControl.UpdateImage(image);
                    break;

                case TestImageType.Center:
                    sensorUserControl.UpdateImage(image);
                    break;

                case TestImageType.GoldenFinger:
                    sensorUserControl.UpdateImage(image);
                    break;

                default:
                    break;
            }
        }

        private void SequencerOnAfdValuesReceived(string serialNumber, int threshold, SensorApiNet.Structs.AnalogFingerCalibration values)
        {
            var sensorUserControl = GetSensorUserControlFromControlList(serialNumber);
            sensorUserControl.HandleAfdValuesReceived(threshold, values);
        }

        /// <summary>
        /// Two independent checks are made. "TestCapacitance" must match the whole name but ignores
        /// case, while "TestSenseTouch" is a case-sensitive prefix, so "TestSenseTouchHigh" matches
        /// but "testSenseTouch" does not.
        /// </summary>
        private void HandleTestStarted(string serialnumber, string testMethodName)
        {
            var sensorUserControl = GetSensorUserControlFromControlList(serialnumber);

            if (string.Equals("TestCapacitance", testMethodName, StringComparison.OrdinalIgnoreCase))
            {
                sensorUserControl.CapacitanceStarted();
            }

            if (testMethodName.StartsWith("TestSenseTouch"))
            {
                sensorUserControl.SenseTouchStarted();
            }
        }

        /// <summary>
        /// Uses the same name rules as HandleTestStarted, so each started phase has a matching end
        /// call.
        /// </summary>
        private void HandleTestEnded(string serialnumber, string testMethodName)
        {
            var sensorUserControl = GetSensorUserControlFromControlList(serialnumber);

            if (string.Equals("TestCapacitance", testMethodName, StringComparison.OrdinalIgnoreCase))
            {
                sensorUserControl.CapacitanceEnded();
            }

            if (testMethodName.StartsWith("TestSenseTouch"))
            {
                sensorUserControl.SenseTouchEnded();
            }
        }

        /// <summary>
        /// Off the UI thread this re-enters itself through a blocking Invoke, so the sequencer
        /// thread waits until the prompt text has been updated. Each prompt event shows its enum
        /// description, the matching "Removed" event clears the text, and other values change
        /// nothing.
        /// </summary>
        private void HandleFixtureControlWaitEvent(string serialNumber, FixtureControlWaitEvent fixtureControlWaitEvent)
        {
            if (CheckAccess())
            {
                var sensorUserControl = GetSensorUserControlFromControlList(serialNumber);

                if (sensorUserControl != null)
                {
                    switch (fixtureControlWaitEvent)
                    {
                        case FixtureControlWaitEvent.ApplyTouch:
                        case FixtureControlWaitEvent.DoSwipe:
                        case FixtureControlWaitEvent.PlaceOnHandCapacitiveBoard:
                        case FixtureControlWaitEvent.SecondTouchApplyTouch:
                            sensorUserControl.FixtureStatusTextBox.Content = fixtureControlWaitEvent.GetEnumDescription();
                            break;
                        case FixtureControlWaitEvent.ApplyTouchRemoved:
                        case FixtureControlWaitEvent.DoSwipeRemoved:
                        case FixtureControlWaitEvent.PlaceOnHandCapacitiveBoardRemoved:
                        case FixtureControlWaitEvent.SecondTouchApplyTouchRemoved:
                            sensorUserControl.FixtureStatusTextBox.Content = "";
                            break;
                        default:
                            break;
                    }

                    // Only the removal of the first touch sets the status to Running. The other
                    // removal events just clear the prompt.
                    if (FixtureControlWaitEvent.ApplyTouchRemoved == fixtureControlWaitEvent)
                    {
                        sensorUserControl.TestStatus = TestStatus.Running;
                    }
                }
            }
            else
            {
                Dispatcher.Invoke(new Action(() => HandleFixtureControlWaitEvent(serialNumber, fixtureControlWaitEvent)));
            }
        }

        /// <summary>
        /// Passes the pixel count from the capacitance painting to the control that belongs to the
        /// serial number.
        /// </summary>
        private void SequencerOnCapacitancePaintedImageUpdatedPixels(int value, string serialNumber)
        {
            var sensorUserControl = GetSensorUserControlFromControlList(serialNumber);
            sensorUserControl.CapacitanceUpdatedPixels(value);
        }

        /// <summary>
        /// Used both by sequencer events and by RunTest's own error paths, so failures appear in
        /// the same log as the test messages.
        /// </summary>
        private void HandleTextMessage(string text, string serialnumber, TypeOfMessage typeOfMessage)
        {
            var sensorUserControl = GetSensorUserControlFromControlList(serialnumber);
            sensorUserControl.AddToLog(text, typeOfMessage);
        }

        /// <summary>
        /// Returns the first control whose device has this serial number, or null when none
        /// matches. If two devices share a serial number, which one is found depends on the
        /// dictionary's enumeration order.
        /// </summary>
        private SensorUserControl GetSensorUserControlFromControlList(string serialNumber)
        {
            foreach (var keyValue in _controlList)
            {
                if (keyValue.Key.SerialNumber == serialNumber)
                {
                    return keyValue.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches by reference against the dictionary values and returns null when the control is
        /// not listed.
        /// </summary>
        private ConnectedDevice GetConnectedDeviceFromControlList(SensorUserControl sensorUserControl)
        {
            foreach (var keyValue in _controlList)
            {
                if (keyValue.Value == sensorUserControl)
                {
                    return keyValue.Key;
                }
            }

            return null;
        }

        /// <summary>
        /// Every control fires its own start event, which goes through StartTest and starts one
        /// thread per device, the same path as pressing each control's start button.
        /// </summary>
        private void StartAllTests(object sender, EventArgs args)
        {
            if (IsAnyTestsRuning())
            {
                MessageBox.Show("All test have to finish before starting tests again");
                return;
            }

            foreach (var item in _controlList)
            {
                item.Value.TriggerStartEvent();
            }
        }

        /// <summary>
        /// Only controls whose status is exactly Running count. RunTest resets the status to
        /// NoPreviousTest when it starts, so a test is treated as running only once its control or
        /// a fixture event has set Running.
        /// </summary>
        private bool IsAnyTestsRuning()
        {
            foreach (var item in _controlList)
            {
                if (item.Value.TestStatus == TestStatus.Running)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Closing is cancelled while any test is running. Otherwise every opened device port is
        /// closed before the window goes away.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs cancelEventArgs)
        {
            if (IsAnyTestsRuning())
            {
                MessageBox.Show("You have tests runing, wait for the tests to finished before exiting.");
                cancelEventArgs.Cancel = true;
                return;
            }
            CloseAndShutdownAllPorts();
        }
    }
}
