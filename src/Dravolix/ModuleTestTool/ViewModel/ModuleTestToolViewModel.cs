/*
 * Drives the main test-station screen: it reads the station configuration, lets the user change it
 * through a modal dialog, and rebuilds the list of connected device view models from it.
 * Construction disables the UI and starts a background read of the log view mode. A ViewLoaded
 * application message then loads the configuration, showing the dialog when the stored settings
 * ask for it or when a freshly built configuration has no devices. TestIsRunning and
 * TestIsFinished messages toggle the run-all and station setup commands, and flags that feed
 * command state are applied through the dispatcher.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml;
using Autofac;
using Dravolix.ModuleTestTool.Data.Interface;
using Dravolix.ModuleTestTool.Service.Interface;
using Dravolix.ModuleTestTool.ViewModel.Interface;
using Dravolix.ModuleTestTool.ViewModel.Messages;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Logger;
using ModuleTestTool.Data;
using ProdTestLibNet.Enums;
using SensorApiNet;
using Dravolix.ModuleTestTool.Threading.Interface;

namespace Dravolix.ModuleTestTool.ViewModel
{
#pragma warning disable 1591

    public class ModuleTestToolViewModel : ViewModelBase, IModuleTestToolViewModel
    {
        /// <summary>
        /// Creates one device view model per entry of DevicesToUse while the device list is
        /// rebuilt.
        /// </summary>
        private readonly Func<FpcDeviceManaged, StationConfiguration, IConnectedDeviceViewModel> _connectedDeviceFactory;
        private readonly IDispatcher _dispatcher;
        /// <summary>
        /// Used to resolve a configuration view model on demand when checking whether a usable
        /// configuration can be built.
        /// </summary>
        private readonly ILifetimeScope _lifetimeScope;
        private readonly ITestStationConfigurationHandler _testStationConfigurationHandler;
        private readonly IMessageBoxService _messageBoxService;
        private readonly IConfigureStationDialogService _configureStationDialogService;
        private readonly ILog _log;

        private bool _isUiEnabled;
        private readonly RelayCommand _runAllTestsCommand;
        private readonly RelayCommand _stationSetupCommand;
        private bool _isRunAllTestsEnabled;
        private bool _isLoadingConfiguration;
        private string _productUnderTest;
        private string _selectedSequence;
        private fpc_test_level_t _selectedTestMode;
        /// <summary>
        /// Last configuration passed to UpdateStationConfigurationAsync; null when none was
        /// produced.
        /// </summary>
        private StationConfiguration _currentStationConfiguration;
        private bool _isEngineeringModeEnabled;
        private bool _isStationConfigurationEnabled;

        public ModuleTestToolViewModel(ILog log,
            IConfigureStationDialogService configureStationDialogService,
            IMessageBoxService messageBoxService,
            Func<FpcDeviceManaged, StationConfiguration, IConnectedDeviceViewModel> connectedDeviceFactory,
            IDispatcher dispatcher,
            ILifetimeScope lifetimeScope,
            ITestStationConfigurationHandler testStationConfigurationHandler)
        {
            if (log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            if (configureStationDialogService == null)
            {
                throw new ArgumentNullException(nameof(configureStationDialogService));
            }

            if (messageBoxService == null)
            {
                throw new ArgumentNullException(nameof(messageBoxService));
            }

            if (connectedDeviceFactory == null)
            {
                throw new ArgumentNullException(nameof(connectedDeviceFactory));
            }

            if (dispatcher == null)
            {
                throw new ArgumentNullException(nameof(dispatcher));
            }

            if (lifetimeScope == null)
            {
                throw new ArgumentNullException(nameof(lifetimeScope));
            }

            if (testStationConfigurationHandler == null)
            {
                throw new ArgumentNullException(nameof(testStationConfigurationHandler));
            }

            _connectedDeviceFactory = connectedDeviceFactory;
            _dispatcher = dispatcher;
            _lifetimeScope = lifetimeScope;
            _testStationConfigurationHandler = testStationConfigurationHandler;
            _messageBoxService = messageBoxService;
            _configureStationDialogService = configureStationDialogService;
            _log = log;
            ConnectedDevices = new ObservableCollection<IConnectedDeviceViewModel>();

            // The CanExecute delegates read private flags whose setters raise CanExecuteChanged,
            // so bound buttons refresh.
            _stationSetupCommand = new RelayCommand(OnStationSetup, () => IsStationConfigurationEnabled);
            _runAllTestsCommand = new RelayCommand(RunAllTests, () => IsRunAllTestsEnabled);
            ToggleLogViewModeCommand = new RelayCommand(OnToggleLogViewModeCommand);

            // Registered before anything is loaded; this handler drives configuration loading and
            // command enabling.
            MessengerInstance.Register<ApplicationMessage>(this, OnMessageReceived, true);

            // Initialize with the UI disabled while the configuration is loading:
            IsLoadingConfiguration = true;
            IsUiEnabled = false;
            // Station setup starts enabled, while run-all stays disabled until a configuration is
            // applied.
            IsStationConfigurationEnabled = true;

            // Fire-and-forget: the constructor returns before the stored log view mode has been
            // read.
            InitializeFromStationConfiguration();
        }

        public ObservableCollection<IConnectedDeviceViewModel> ConnectedDevices { get; }

        /// <inheritdoc />
        public string ProductUnderTest
        {
            get => _productUnderTest;
            set { Set(ref _productUnderTest, value); }
        }

        public string SelectedSequence
        {
            get => _selectedSequence;
            private set { Set(ref _selectedSequence, value); }
        }

        /// <inheritdoc />
        public fpc_test_level_t SelectedTestMode
        {
            get => _selectedTestMode;
            private set { Set(ref _selectedTestMode, value); }
        }

        /// <inheritdoc />
        public bool IsUiEnabled
        {
            get => _isUiEnabled;
            private set { Set(ref _isUiEnabled, value); }
        }

        /// <inheritdoc />
        public bool IsLoadingConfiguration
        {
            get => _isLoadingConfiguration;
            private set { Set(ref _isLoadingConfiguration, value); }
        }

        /// <inheritdoc />
        public bool IsEngineeringModeEnabled
        {
            get => _isEngineeringModeEnabled;
            private set
            {
                // The message is sent on every set, even when the value is unchanged, and callers
                // run it on a thread-pool thread. This class receives its own message too, but its
                // switch has no EngineeringMode case, so it ignores it.
                Set(ref _isEngineeringModeEnabled, value);

                // Notify the application so that all test will update the view model to current configuration.
                MessengerInstance.Send(new ApplicationMessage
                {
                    EngineeringMode = IsEngineeringModeEnabled,
                    MessageType = MessageType.EngineeringMode
                });
            }
        }

        /// <inheritdoc />
        public ICommand StationSetupCommand => _stationSetupCommand;

        /// <inheritdoc />
        public ICommand RunAllTestsCommand => _runAllTestsCommand;

        public ICommand ToggleLogViewModeCommand { get; }

        private bool IsStationConfigurationEnabled
        {
            get => _isStationConfigurationEnabled;
            set
            {
                // Set returns true only on an actual change, so CanExecuteChanged fires only then.
                if (Set(ref _isStationConfigurationEnabled, value))
                {
                    _stationSetupCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool IsRunAllTestsEnabled
        {
            get => _isRunAllTestsEnabled;
            set
            {
                if (Set(ref _isRunAllTestsEnabled, value))
                {
                    _runAllTestsCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private void InitializeFromStationConfiguration()
        {
            Task.Run(() =>
            {
                // Runs on a thread-pool thread, so the setter raises PropertyChanged and sends the
                // mode message from that thread.
                ITestStationConfiguration configuration = _testStationConfigurationHandler.Read();
                IsEngineeringModeEnabled = configuration.LogViewMode == LogViewModes.Engineering;
            });
        }

        private void OnToggleLogViewModeCommand()
        {
            Task.Run(() =>
            {
                ITestStationConfiguration configuration = _testStationConfigurationHandler.Read();
                LogViewModes logViewMode = configuration.LogViewMode;

                // Any mode other than Normal or Engineering is left unchanged and written back as
                // is.
                switch (logViewMode)
                {
                    case LogViewModes.Normal:
                        logViewMode = LogViewModes.Engineering;
                        break;
                    case LogViewModes.Engineering:
                        logViewMode = LogViewModes.Normal;
                        break;
                }

                // Example: a stored Normal becomes Engineering, the flag turns true, and
                // Engineering is written back to the station configuration.
                IsEngineeringModeEnabled = logViewMode == LogViewModes.Engineering;
                configuration.LogViewMode = logViewMode;
                _testStationConfigurationHandler.Write(configuration);
            });
        }

        #region Event handlers

        /// <summary>
        /// Messenger callback. For ViewLoaded it awaits the whole configuration refresh, including
        /// the dialog and the device rebuild, before enabling station setup.
        /// </summary>
        private async void OnMessageReceived(ApplicationMessage message)
        {
            _log.Debug($"Message received {message}");
            switch (message.MessageType)
            {
                case MessageType.ViewLoaded:
                    await RefreshStationConfiguration();

                    SetStationConfigurationEnabled(true);
                    break;
                case MessageType.TestIsRunning:
                    // While a test runs, both run-all and station setup are disabled;
                    // TestIsFinished turns both back on.
                    SetRunAllTestEnabled(false);
                    SetStationConfigurationEnabled(false);
                    break;
                case MessageType.TestIsFinished:
                    SetRunAllTestEnabled(true);
                    SetStationConfigurationEnabled(true);
                    break;
                // Default and any unlisted type, such as EngineeringMode, do nothing.
                case MessageType.Default:
                    break;
            }
        }

        private async Task RefreshStationConfiguration()
        {
            // The stored ShowStationConfigurationOnStartup flag decides whether the dialog is
            // forced open.
            ITestStationConfiguration stationConfigurationData = _testStationConfigurationHandler.Read();
            StationConfiguration stationConfiguration = await GetStationConfiguration(stationConfigurationData.ShowStationConfigurationOnStartup);
            await UpdateStationConfigurationAsync(stationConfiguration);
        }

        private async Task<StationConfiguration> GetStationConfiguration(bool forceUi)
        {
            StationConfiguration stationConfiguration = null;
            // A temporary registration captures any StationConfigurationMessage sent while the
            // modal dialog is open. The last one received wins, and the local stays null if none
            // arrives.
            MessengerInstance.Register<StationConfigurationMessage>(this, message =>
            {
                stationConfiguration = message.StationConfiguration;
            }, false);
            try
            {
                if (forceUi)
                {
                    // ShowDialog blocks until the window closes, so the captured value is set
                    // before this return; the dialog result itself is ignored.
                    _configureStationDialogService.OpenConfigureStationDialog();
                    return stationConfiguration;
                }

                // Without forcing, the dialog opens only when this check fails.
                bool hasValidConfiguration = await HasValidConfiguration();

                if (!hasValidConfiguration)
                {
                    _configureStationDialogService.OpenConfigureStationDialog();
                }

                return stationConfiguration;
            }
            finally
            {
                // Unregistering in finally removes the temporary handler even if the dialog
                // throws, so later configuration messages are no longer captured here.
                MessengerInstance.Unregister<StationConfigurationMessage>(this);
            }
        }

        private async Task<bool> HasValidConfiguration()
        {
            // A configuration view model is resolved from the container just to build a
            // configuration. A null resolve, a null configuration or an empty DevicesToUse list
            // all count as invalid.
            var configStationViewModel = _lifetimeScope.Resolve<IConfigureTestStationViewModel>();

            if (configStationViewModel != null)
            {
                StationConfiguration stationConfiguration = await configStationViewModel.CreateStationConfigurationAsync();
                return stationConfiguration != null && stationConfiguration.DevicesToUse.Count != 0;
            }

            return false;
        }

        private void RunAllTests()
        {
            // Example: if any device view model reports Running, a message box is shown and no
            // test is started.
            if (IsAnyTestsRuning())
            {
                _messageBoxService.Show("All test have to finish before starting tests again");
                return;
            }
            foreach (var connectedDeviceViewModel in ConnectedDevices)
            {
                // Each device's RunTestCommand is executed with a null parameter; devices without
                // a command are skipped.
                connectedDeviceViewModel.RunTestCommand?.Execute(null);
            }
        }

        private bool IsAnyTestsRuning()
        {

            foreach (var connectedDeviceViewModel in ConnectedDevices)
            {
                // Returns on the first Running device; an empty list gives false.
                if (connectedDeviceViewModel.TestStatus == TestStatus.Running)
                {
                    return true;
                }
            }

            return false;
        }

        private async Task UpdateStationConfigurationAsync(StationConfiguration stationConfiguration)
        {
            // A null configuration clears the product and sequence, sets test mode to level 0,
            // disables run-all and then empties the device list.
            _currentStationConfiguration = stationConfiguration;
            ProductUnderTest = stationConfiguration?.ProductConfiguration?.Description;
            SelectedSequence = stationConfiguration?.SelectedSequence;
            // ?? maps a missing configuration to the enum value zero.
            SelectedTestMode = stationConfiguration?.TestLevel ?? 0;
            SetRunAllTestEnabled(stationConfiguration != null);
            await RefreshConnectedDeviceList(_currentStationConfiguration);
        }

        /// <summary>
        /// Unlike startup, the dialog is always shown here. A null result leaves the current
        /// configuration and devices untouched.
        /// </summary>
        private async void OnStationSetup()
        {
            StationConfiguration stationConfiguration = await GetStationConfiguration(true);

            if (stationConfiguration != null)
            {
                await UpdateStationConfigurationAsync(stationConfiguration);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Shut down and close all connections to the connected devices
        /// </summary>
        private void CloseAndShutdownAllPorts()
        {
            _log.Info(nameof(CloseAndShutdownAllPorts));
            // Each device is closed before the collection is cleared, so its connection is
            // released before the view model is dropped.
            foreach (IConnectedDeviceViewModel connectedDevice in ConnectedDevices)
            {
                connectedDevice.Close();
            }
        }

        /// <summary> Recreates the connected devices from the station configuration. </summary>
        private async Task RefreshConnectedDeviceList(StationConfiguration stationConfiguration)
        {
            // Lock the UI while the devices are being replaced
            IsUiEnabled = false;
            // The loading flag goes through the dispatcher, while IsUiEnabled is set directly on
            // the current thread.
            SetIsLoadingConfiguration(true);
            // Close down all ports before disposing to release all devices
            CloseAndShutdownAllPorts();
            // Clear runs before the background task starts, so the list is empty while new devices
            // are opened.
            ConnectedDevices.Clear();

            // Device creation and opening run on a background task; each device is then added to
            // the observable collection through the dispatcher.
            await Task.Factory.StartNew(() =>
            {
                try
                {
                    // A null configuration leaves the list empty and only re-enables the UI; the
                    // finally block still clears the loading flag.
                    if (stationConfiguration == null)
                    {
                        IsUiEnabled = true;
                        return;
                    }

                    foreach (FpcDeviceManaged deviceToUse in stationConfiguration.DevicesToUse)
                    {
                        // Devices are created and opened one at a time. An exception from any
                        // device stops the loop, and devices already added stay in the list.
                        IConnectedDeviceViewModel connectedDevice = _connectedDeviceFactory(deviceToUse, stationConfiguration);
                        connectedDevice.Open();
                        _dispatcher.CheckRunAsync(() => ConnectedDevices.Add(connectedDevice));
                    }

                    IsUiEnabled = true;
                }
                catch (FileNotFoundException e)
                {
                    // A missing file shows its message, re-enables the UI and leaves run-all
                    // disabled.
                    _log.Error("Failed to create connected device", e);
                    _messageBoxService.Show(e.Message);
                    IsUiEnabled = true;
                    SetRunAllTestEnabled(false);
                }
                catch (XmlException e)
                {
                    // XML and invalid-operation errors share the parse error message, which also
                    // re-enables the UI and disables run-all.
                    _log.Error("Error in xml", e);
                    ShowParsingErrorMessage(e);
                }
                catch (InvalidOperationException e)
                {
                    _log.Error("Failed to create connected device", e);
                    ShowParsingErrorMessage(e);
                }
                catch (Exception exception)
                {
                    _log.Error("Unknown error",  exception);
                    // The unknown-error box tells the user to check the configuration files;
                    // run-all is then disabled.
                    _dispatcher.CheckRunAsync(() =>
                    {
                        _messageBoxService.Show("Unknown error.\r\n" + exception.Message + "\r\n\r\nCheck that the configuration files are correctly written.", "Unexpected error");
                    });
                    IsUiEnabled = true;
                    SetRunAllTestEnabled(false);
                }
                finally
                {
                    // Runs on every path out of the try, including the null-configuration return,
                    // so the loading indicator is always cleared.
                    SetIsLoadingConfiguration(false);
                }
            });
        }

        private void ShowParsingErrorMessage(Exception exception)
        {
            // Example: an XmlException with an inner exception yields the parse notice, the outer
            // message, a fix hint and then 'Inner exception: ' plus the inner message.
            string nl = Environment.NewLine;
            string message = $"Failed to parse the file.{nl}" + exception.Message + $"{nl}{nl}" +
                             $"Fix error or restore the original file.{nl}{nl}";
            if (exception.InnerException != null)
            {
                message += $"Inner exception: {exception.InnerException.Message}";
            }

            _messageBoxService.Show(message);
            IsUiEnabled = true;
            SetRunAllTestEnabled(false);
        }

        /// <summary>
        /// Sets the run all tests command to enable on the dispatcher
        /// </summary>
        /// <param name="enabled"></param>
        private void SetRunAllTestEnabled(bool enabled)
        {
            // Callers include the background refresh task, so the change is posted through the
            // dispatcher, and CanExecuteChanged is raised from there.
            _dispatcher.CheckRunAsync(() => { IsRunAllTestsEnabled = enabled; });
        }

        private void SetStationConfigurationEnabled(bool enabled)
        {
            _dispatcher.CheckRunAsync(() => { IsStationConfigurationEnabled = enabled; });
        }

        private void SetIsLoadingConfiguration(bool isLoading)
        {
            _dispatcher.CheckRunAsync(() => { IsLoadingConfiguration = isLoading; });
        }

        #endregion
    }
}
