/*
 * Backs a dialog that configures a test station. It loads saved settings through the configuration
 * handler, lists products and test sequences from the XML files in the SequencerFiles folder, and
 * shows the connected devices with checkboxes. The constructor fills the log-file choices, then
 * the saved station settings, then the products. Apply validates the choices and writes them back
 * as the new saved configuration; it then builds a StationConfiguration, broadcasts it through the
 * MVVM Light messenger and sets DialogResult. CreateStationConfigurationAsync goes the same way
 * without the dialog, taking its devices from the saved last-used serials, and device lists are
 * rebuilt on a worker thread and applied to the shared AllDevices collection through the
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Dravolix.ModuleTestTool.Data;
using Dravolix.ModuleTestTool.Data.Interface;
using Dravolix.ModuleTestTool.Service.Interface;
using Dravolix.ModuleTestTool.ViewModel.Interface;
using Dravolix.ModuleTestTool.ViewModel.Messages;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Dravolix.ModuleTestTool.Threading.Interface;
using Logger;
using ModuleTestTool.Data;
using SensorApiNet;
using SensorApiNet.Enums;
using SensorApiNet.Interface;
using SensorApiNet.Structs;
using Sequencer.Enums;
using Shared.Helpers;
using TestsModule.Data.Interface;
using TestsModule.Interface;
using ProductionMode = Sequencer.Enums.ProductionMode;

namespace Dravolix.ModuleTestTool.ViewModel
{
    public class ConfigureTestStationViewModel : ViewModelBase, IConfigureTestStationViewModel
    {
        /// <summary>
        /// UpdateSequenceForProductConfiguration picks this sequence name when the current
        /// SelectedSequence is not among the product's sequences. It is compared ignoring case, so
        /// it matches the cleaned name of a file such as ABC_sequence.xml.
        /// </summary>
        private const string DefaultSequence = "sequence";
        private readonly ILog _log;
        private readonly ITestStationConfigurationHandler _testStationConfigurationHandler;
        private readonly ISupportedFpcProducts _supportedFpcProducts;
        private readonly IConnectedDeviceList _connectedDeviceList;
        private readonly IDispatcher _dispatcher;
        private readonly IMessageBoxService _messageBoxService;
        /// <summary>
        /// Maps each product configuration resolved in InitializeProducts to the cleaned sequence
        /// names of its XML files. It is filled once during construction and read on every product
        /// change.
        /// </summary>
        private readonly Dictionary<IFpcProductConfiguration, List<string>> _sequenceDictionary;
        private UniqueModuleIdSetting _uniqueModuleIdSetting;
        private LogFileSavingSetting _selectedLogFileSavingSetting;
        private ProdTestLibNet.Enums.fpc_test_level_t _testLevelSetting;
        private IFpcProductConfiguration _productConfigurationUnderTest;
        private List<string> _sequencesForSelectedProduct;
        private string _selectedSequence;
        private bool? _dialogResult;
        private ControlSequence _selectedControlSequence;
        private bool _isRefreshingDevices;
        private bool _showStationConfigurationOnStartup;
        /// <summary>
        /// The collection is created on the first read of AllDevices, so the device list and its
        /// first refresh start only when a binding or DevicesToExport asks for them. The same
        /// instance is then kept and refilled in place.
        /// </summary>
        private readonly Lazy<ObservableCollection<DeviceInfo>> _allDevicesLazy;
        public ConfigureTestStationViewModel(ILog log, ITestStationConfigurationHandler testStationConfigurationHandler, 
                                    ISupportedFpcProducts supportedFpcProducts, IConnectedDeviceList connectedDeviceList, 
                                    IDispatcher dispatcher, IMessageBoxService messageBoxService)
        {
            if (log == null) throw new ArgumentNullException("log");
            if (testStationConfigurationHandler == null) throw new ArgumentNullException("testStationConfigurationHandler");
            if (supportedFpcProducts == null) throw new ArgumentNullException("supportedFpcProducts");
            if (connectedDeviceList == null) throw new ArgumentNullException("connectedDeviceList");
            if (dispatcher == null) throw new ArgumentNullException("dispatcher");
            if (messageBoxService == null) throw new ArgumentNullException("messageBoxService");

            _log = log;
            _testStationConfigurationHandler = testStationConfigurationHandler;
            _supportedFpcProducts = supportedFpcProducts;
            _connectedDeviceList = connectedDeviceList;
            _dispatcher = dispatcher;
            _messageBoxService = messageBoxService;

            _sequenceDictionary = new Dictionary<IFpcProductConfiguration, List<string>>();

            LogFileSettings = new ObservableCollection<LogFileSavingSetting>();
            SupportedProductConfigurations = new ObservableCollection<IFpcProductConfiguration>();

            // The refresh command is disabled while IsRefreshingDevices is true; Apply and Cancel
            // are always enabled.
            RefreshDeviceListCommand = new RelayCommand(OnRefreshDevices, () => !IsRefreshingDevices);
            ApplyCommand = new RelayCommand(OnApply);
            CancelCommand = new RelayCommand(OnCancel);

            _allDevicesLazy = new Lazy<ObservableCollection<DeviceInfo>>(AllDevicesLazyFactory);

            // InitializeProducts runs last and sets SelectedSequence before it picks the saved
            // product, so the product setter can keep that sequence instead of falling back to the
            // default.
            InitializeLogFileSettings();
            ConfigureTestStation();
            InitializeProducts();
        }

        public bool ShowStationConfigurationOnStartup
        {
            get { return _showStationConfigurationOnStartup; }
            set
            {
                // Every assignment also starts a background write of the flag to the saved
                // configuration. That includes the one ConfigureTestStation makes with the value
                // it has just read.
                Set(ref _showStationConfigurationOnStartup, value);
                SetShowStationConfigurationOnStartup(value);
            }
        }

        public ObservableCollection<DeviceInfo> AllDevices
        {
            get { return _allDevicesLazy.Value; }
        }

        public ObservableCollection<LogFileSavingSetting> LogFileSettings { get; }
        /// <summary>
        /// Built anew on each read from the devices whose checkbox is set, so reading it also
        /// creates AllDevices and starts its first refresh.
        /// </summary>
        public List<FpcDeviceManaged> DevicesToExport
        {
            get { return GetDevicesToExport(AllDevices); }
        }

        public ICommand RefreshDeviceListCommand { get; }

        public ICommand ApplyCommand { get; }
        public ICommand CancelCommand { get; }

        public List<string> SequencesForSelectedProduct
        {
            get { return _sequencesForSelectedProduct; }
            set { Set(ref _sequencesForSelectedProduct, value); }
        }

        public IFpcProductConfiguration ProductConfigurationUnderTest
        {
            get { return _productConfigurationUnderTest; }
            set
            {
                // Set returns false when the value is unchanged, so selecting the same product
                // again leaves the current sequence untouched.
                if (!Set(ref _productConfigurationUnderTest, value)) return;
                UpdateSequenceForProductConfiguration(value);
            }
        }

        public string SelectedSequence
        {
            get { return _selectedSequence; }
            set { Set(ref _selectedSequence, value); }
        }

        public ObservableCollection<IFpcProductConfiguration> SupportedProductConfigurations { get; }
        /// <summary>
        /// Fixed at Simple, and passed into every StationConfiguration built here.
        /// </summary>
        public ProductionMode ProductionMode
        {
            get { return ProductionMode.Simple; }
        }

        public UniqueModuleIdSetting UniqueModuleIdSetting
        {
            get { return _uniqueModuleIdSetting; }
            set { Set(ref _uniqueModuleIdSetting, value); }
        }

        public LogFileSavingSetting SelectedLogFileSavingSetting
        {
            get { return _selectedLogFileSavingSetting; }
            set { Set(ref _selectedLogFileSavingSetting, value); }
        }

        public ProdTestLibNet.Enums.fpc_test_level_t TestLevelSetting
        {
            get { return _testLevelSetting; }
            set { Set(ref _testLevelSetting, value); }
        }

        public bool? DialogResult
        {
            get { return _dialogResult; }
            set { Set(ref _dialogResult, value); }
        }

        /// <summary>
        /// Null when the saved configuration has no ControlSequences section.
        /// </summary>
        public List<ControlSequence> ControlSequences { get; private set; }

        public ControlSequence SelectedControlSequence
        {
            get { return _selectedControlSequence; }
            set { Set(ref _selectedControlSequence, value); }
        }

        public bool IsRefreshingDevices
        {
            get { return _isRefreshingDevices; }
            private set
            {
                // Raising CanExecuteChanged right after the flag changes makes the refresh button
                // query its !IsRefreshingDevices condition again at once.
                Set(ref _isRefreshingDevices, value);
                ((RelayCommand)RefreshDeviceListCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Runs on the thread pool and never reads AllDevices. The included devices are the
        /// connected ones whose serial is in the saved LastUsedDevices list, or none if that list
        /// is missing. Because the result comes from CreateStationConfigurationInternal, this also
        /// rewrites the saved configuration and sends the message. The result is null when the
        /// product or a required section is missing.
        /// </summary>
        public Task<StationConfiguration> CreateStationConfigurationAsync()
        {
            return Task.Run(() =>
            {
                var lastUsedDevices = _testStationConfigurationHandler.Read().LastUsedDevices;
                IEnumerable<FpcDeviceManaged> connectedDevices = GetConnectedDevices();
                IEnumerable<DeviceInfo> devices = CreateConnectedDeviceInfoList(connectedDevices, (serial) =>
                    lastUsedDevices != null && lastUsedDevices.Items.Any(device => device.Serial == serial));
                return CreateStationConfigurationInternal(devices);
            });
        }

        private void OnCancel()
        {
            DialogResult = false;
        }

        private void SetShowStationConfigurationOnStartup(bool value)
        {
            // A fire-and-forget read-modify-write on the thread pool. Nothing is written when Read
            // returns null, and no caller observes an exception thrown inside the task.
            Task.Run(() =>
            {
                ITestStationConfiguration configuration = _testStationConfigurationHandler.Read();
                if (configuration == null) return;

                configuration.ShowStationConfigurationOnStartup = value;
                _testStationConfigurationHandler.Write(configuration);
            });
        }

        private void OnApply()
        {
            // The checks run in this order and stop at the first failure, each with its own
            // message: product, at least one checked device, control sequence, test sequence, then
            // the required sections of the saved configuration.
            if (ProductConfigurationUnderTest == null)
            {
                _messageBoxService.Show("You have to choose a product to start test");
            }
            else if (DevicesToExport.Count == 0)
            {
                _messageBoxService.Show("You have to choose at least one device in your configuration");
            }
            else
            {
                if (SelectedControlSequence == null)
                {
                    _messageBoxService.Show("You have to choose control sequence");
                    return;
                }
                if (string.IsNullOrWhiteSpace(SelectedSequence))
                {
                    _messageBoxService.Show("You have to choose a test sequence");
                    return;
                }
                // AllDevices holds the checkboxes the user edited. They are saved as the last used
                // devices for the next start. The dialog closes only once that is done.
                if (CreateStationConfigurationInternal(AllDevices) == null)
                {
                    _messageBoxService.Show("The station configuration lacks its identification, control sequence or log file section");
                    return;
                }
                // Any failed check above returns before this line, so DialogResult keeps its
                // previous value.
                DialogResult = true;
            }
        }

        private ObservableCollection<DeviceInfo> AllDevicesLazyFactory()
        {
            var allDevices = new ObservableCollection<DeviceInfo>();
            // The refresh is started and not awaited, so AllDevices is returned empty and fills in
            // once the dispatcher runs the update. A failed refresh is logged.
            RefreshDevicesAsync(allDevices).ContinueWith(task => _log.Error("Failed to refresh the device list", task.Exception, nameof(AllDevicesLazyFactory)),
                TaskContinuationOptions.OnlyOnFaulted);

            return allDevices;
        }

        /// <summary>
        /// Shared by Apply and CreateStationConfigurationAsync. It copies the current choices into
        /// the saved configuration and writes it. It then builds the StationConfiguration from the
        /// same saved sections and broadcasts it. GetSequenceFileName relies on the product null
        /// check made here.
        /// </summary>
        private StationConfiguration CreateStationConfigurationInternal(IEnumerable<DeviceInfo> deviceInfos)
        {
            // Transform station configuration settings to ITestStationConfiguration for persistent writing
            ITestStationConfiguration configuration = _testStationConfigurationHandler.Read();
            // Without a product, or if any of these sections is missing, nothing is saved, no
            // message is sent and null is returned.
            if (ProductConfigurationUnderTest == null || configuration.Identification == null || configuration.ControlSequences == null || configuration.LogFileConfiguration == null)
            {
                return null;
            }

            // Update current settings in the handler
            configuration.Identification.UniqueModuleIdSetting = UniqueModuleIdSetting;
            configuration.LogFileConfiguration.LogFileSavingSetting = SelectedLogFileSavingSetting;
            configuration.TestLevel = TestLevelSetting;
            configuration.ControlSequences.SelectedSequence = SelectedControlSequence?.Name;
            _log.Debug(string.Format("Setting LastUsedProduct to:{0}", ProductConfigurationUnderTest.Product), "CreateStationConfigurationInternal");
            configuration.LastUsedProduct = EnumHelperStatic.GetEnumDescription(ProductConfigurationUnderTest.Product);
            configuration.LastUsedSequence = SelectedSequence;

            // Materialized once because deviceInfos may be a lazy query that creates fresh
            // DeviceInfo objects and runs the include predicate again on every enumeration. Both
            // the saved serials and the exported devices come from this one snapshot.
            List<DeviceInfo> deviceInfoList = deviceInfos.ToList();
            // Replaces the saved list outright, so a serial saved earlier is dropped if it is now
            // unchecked or not connected. For example, with A checked and B unchecked, only A is
            // saved.
            configuration.LastUsedDevices = new LastUsedDeviceWrapper
            {
                Items = deviceInfoList.Where(device => device.IncludeInTest).Select(device => new LastUsedDevice {Serial = device.Serial}).ToList()
            };
            _testStationConfigurationHandler.Write(configuration);

            // Direction is compared with the exact, case-sensitive string "output"; any other
            // value, such as "Output" or "in", gives Input.
            var gpioPinSettings = new HalGpioSetup_t
            {
                Gpio0Enabled = configuration.GpioConfiguration.Gpio0.Enabled,
                Gpio1Enabled = configuration.GpioConfiguration.Gpio1.Enabled,
                Gpio2Enabled = configuration.GpioConfiguration.Gpio2.Enabled,
                Gpio3Enabled = configuration.GpioConfiguration.Gpio3.Enabled,
                Gpio4Enabled = configuration.GpioConfiguration.Gpio4.Enabled,
                Gpio5Enabled = configuration.GpioConfiguration.Gpio5.Enabled,
                Gpio0Direction = configuration.GpioConfiguration.Gpio0.Direction.Equals("output") ? HalGpioDirection.Output : HalGpioDirection.Input,
                Gpio1Direction = configuration.GpioConfiguration.Gpio1.Direction.Equals("output") ? HalGpioDirection.Output : HalGpioDirection.Input,
                Gpio2Direction = configuration.GpioConfiguration.Gpio2.Direction.Equals("output") ? HalGpioDirection.Output : HalGpioDirection.Input,
                Gpio3Direction = configuration.GpioConfiguration.Gpio3.Direction.Equals("output") ? HalGpioDirection.Output : HalGpioDirection.Input,
                Gpio4Direction = configuration.GpioConfiguration.Gpio4.Direction.Equals("output") ? HalGpioDirection.Output : HalGpioDirection.Input,
                Gpio5Direction = configuration.GpioConfiguration.Gpio5.Direction.Equals("output") ? HalGpioDirection.Output : HalGpioDirection.Input
            };
            var stationConfiguration = new StationConfiguration(GetDevicesToExport(deviceInfoList),
                ProductConfigurationUnderTest, configuration.Identification,
                configuration.LogFileConfiguration, configuration.TestLevel,
                gpioPinSettings,
                ProductionMode, GetSequenceFileName(), SelectedControlSequence?.Path, SelectedControlSequence?.FixtureControlDllPath, SelectedSequence);

            // Subscribers registered for StationConfigurationMessage on the MVVM Light messenger
            // receive the configuration before it is returned to the caller.
            MessengerInstance.Send(new StationConfigurationMessage { StationConfiguration = stationConfiguration });
            return stationConfiguration;
        }

        /// <summary>
        /// Rebuilds a file name from the product name in upper case and the selected sequence,
        /// turning spaces back into underscores, under a relative SequencerFiles path. For example,
        /// product name abc with sequence Full Run gives ABC_Full_Run.xml inside SequencerFiles,
        /// joined with the platform separator.
        /// </summary>
        private string GetSequenceFileName()
        {
            string productName = ProductConfigurationUnderTest.GetProductName().ToUpperInvariant();
            string sequence = SelectedSequence;
            return Path.Combine("SequencerFiles", string.Format("{0}_{1}.xml", productName, sequence).Replace(' ', '_'));
        }

        /// <summary>
        /// Loads the saved identification, test level, control sequences and startup flag into the
        /// properties. A missing Identification or ControlSequences section leaves the related
        /// properties at their defaults or null. A saved control sequence name that matches no
        /// item, even ignoring case, leaves SelectedControlSequence null, and Apply then asks the
        /// user to choose one.
        /// </summary>
        private void ConfigureTestStation()
        {
            ITestStationConfiguration configuration = _testStationConfigurationHandler.Read();
            IdentificationConfiguration identificationConfiguration = configuration.Identification;
            if (identificationConfiguration != null)
            {
                UniqueModuleIdSetting = identificationConfiguration.UniqueModuleIdSetting;
            }

            TestLevelSetting = configuration.TestLevel;

            ControlSequences = configuration.ControlSequences?.Items;
            ShowStationConfigurationOnStartup = configuration.ShowStationConfigurationOnStartup;

            string selectedControlSequence = configuration.ControlSequences?.SelectedSequence;
            SelectedControlSequence = configuration.ControlSequences?.Items.FirstOrDefault(item => string.Equals(item.Name, selectedControlSequence, StringComparison.InvariantCultureIgnoreCase));

            //  LastUsedSequence and LastUsedProduct is handled when updating products to not refresh twice
        }

        /// <summary>
        /// This is async void because it is a command handler. IsRefreshingDevices disables the
        /// command while a refresh runs so that refreshes do not overlap. A failed refresh is
        /// logged and the command is enabled again.
        /// </summary>
        private async void OnRefreshDevices()
        {
            IsRefreshingDevices = true;
            try
            {
                await RefreshDevicesAsync(AllDevices);
            }
            catch (Exception exception)
            {
                _log.Error("Failed to refresh the device list", exception, nameof(OnRefreshDevices));
            }
            finally
            {
                IsRefreshingDevices = false;
            }
        }

        /// <summary>
        /// Task.Run with an async delegate returns a task that completes only after
        /// RefreshAllDevices, including its dispatcher work, has finished. That task also carries
        /// any exception thrown there, and both callers log it.
        /// </summary>
        private Task RefreshDevicesAsync(ICollection<DeviceInfo> allDevices)
        {
            return Task.Run(() => RefreshAllDevices(allDevices));
        }

        /// <summary>
        /// Works out which serials to check on a worker thread, then replaces the collection
        /// contents on the dispatcher. Only devices connected now are listed. A device is checked
        /// if its serial is saved as last used or was checked before the refresh, so a saved device
        /// the user unchecked but has not applied comes back checked.
        /// </summary>
        private async Task RefreshAllDevices(ICollection<DeviceInfo> allDevices)
        {
            IEnumerable<FpcDeviceManaged> connectedDevices = GetConnectedDevices();
            IEnumerable<string> allIncludedInTestSerials = GetAllIncludedInTestSerials(allDevices);
            // Like CreateStationConfigurationAsync, a missing LastUsedDevices section counts as none.
            IEnumerable<string> allLastUsedSerials = GetAllLastUsedSerials(_testStationConfigurationHandler.Read().LastUsedDevices?.Items ?? new List<LastUsedDevice>());
            // ToArray takes the snapshot before the dispatcher clears allDevices. The
            // included-serials query is lazy over that same collection, so without the snapshot it
            // would run during Clear and Add and would no longer see the checked entries.
            string[] allDeviceSerials = allLastUsedSerials.Union(allIncludedInTestSerials).Distinct().ToArray();

            await _dispatcher.CheckRunAsync(() =>
            {
                // Items are replaced in place on the dispatcher thread, so views bound to
                // AllDevices keep the same collection instance.
                allDevices.Clear();
                foreach (DeviceInfo deviceInfo in CreateConnectedDeviceInfoList(connectedDevices, (serial) => IsIncludedInTest(allDeviceSerials, serial)))
                {
                    allDevices.Add(deviceInfo);
                }
            });
        }

        /// <summary>
        /// Blank serials are skipped, so an empty saved entry can never check a device.
        /// </summary>
        private static IEnumerable<string> GetAllLastUsedSerials(IEnumerable<LastUsedDevice> devices)
        {
            return devices.Where(lastUsedDevice => !string.IsNullOrWhiteSpace(lastUsedDevice.Serial))
                          .Select(lastUsedDevice => lastUsedDevice.Serial);
        }

        private static IEnumerable<string> GetAllIncludedInTestSerials(IEnumerable<DeviceInfo> devices)
        {
            return devices.Where(deviceInfo => deviceInfo.IncludeInTest)
                          .Select(deviceInfo => deviceInfo.Serial);
        }

        /// <summary>
        /// Serials are compared exactly and case-sensitively.
        /// </summary>
        private static bool IsIncludedInTest(IEnumerable<string> allDeviceSerials, string serial)
        {
            return allDeviceSerials.Any(serialToInclude => serialToInclude == serial);
        }

        private IEnumerable<FpcDeviceManaged> GetConnectedDevices()
        {
            return _connectedDeviceList.GetConnectedDevices();
        }

        /// <summary>
        /// Derives product names from the XML file names, resolves each one to a supported
        /// configuration and records its sequences. A name that matches no configuration is logged
        /// and skipped, because First then throws InvalidOperationException. When the folder holds
        /// no XML files, a message is shown and no product is listed or selected.
        /// </summary>
        private void InitializeProducts()
        {
            FileInfo[] xmlFiles = GetXmlFiles();

            List<string> supportedProductNames = GetProductList(xmlFiles).ToList();

            if (supportedProductNames.Count == 0)
            {
                _messageBoxService.Show("SequencerFiles directory must not be empty!");
                return;
            }

            ITestStationConfiguration testStationConfiguration = _testStationConfigurationHandler.Read();
            IFpcProductConfiguration productConfiguration = _supportedFpcProducts.GetProductConfiguration(testStationConfiguration.LastUsedProduct);
            // Set before the loop so that, when the saved product is selected below,
            // UpdateSequenceForProductConfiguration finds this sequence and keeps it.
            SelectedSequence = testStationConfiguration.LastUsedSequence;

            foreach (string supportedProduct in supportedProductNames)
            {
                IEnumerable<string> productSequences = GetSequencesForProduct(supportedProduct, xmlFiles);
                try
                {
                    IFpcProductConfiguration productConfig = FindProductConfiguration(supportedProduct, _supportedFpcProducts);
                    // Dictionary.Add throws ArgumentException if two file-name products resolve to
                    // the same configuration; the later one is then skipped below.
                    _sequenceDictionary.Add(productConfig, new List<string>(productSequences));

                    SupportedProductConfigurations.Add(productConfig);

                    // Interface references compared with == use reference equality, so the saved
                    // product is selected only if GetProductConfiguration returned this same
                    // object.
                    if (productConfig == productConfiguration)
                    {
                        ProductConfigurationUnderTest = productConfig;
                    }
                }
                catch (InvalidOperationException)
                {
                    _log.Debug(string.Format("Could not find a supported product named {0}", supportedProduct), "InitializeProducts");
                }
                catch (ArgumentException)
                {
                    _log.Debug(string.Format("The product named {0} is listed already", supportedProduct), "InitializeProducts");
                }
            }
        }

        /// <summary>
        /// Offers every LogFileSavingSetting value and preselects the saved one. Without a
        /// LogFileConfiguration section the selection stays at default(LogFileSavingSetting).
        /// </summary>
        private void InitializeLogFileSettings()
        {
            ITestStationConfiguration testStationConfiguration = _testStationConfigurationHandler.Read();

            foreach (LogFileSavingSetting value in Enum.GetValues(typeof(LogFileSavingSetting)))
            {
                LogFileSettings.Add(value);
            }

            if (testStationConfiguration.LogFileConfiguration != null)
            {
                SelectedLogFileSavingSetting = testStationConfiguration.LogFileConfiguration.LogFileSavingSetting;
            }
        }

        /// <summary>
        /// Creates a new FpcDeviceManaged for each checked entry, keeping their order; unchecked
        /// entries are left out.
        /// </summary>
        private List<FpcDeviceManaged> GetDevicesToExport(IEnumerable<DeviceInfo> deviceInfos)
        {
            return deviceInfos.Where(deviceInfo => deviceInfo.IncludeInTest)
                              .Select(deviceInfo => new FpcDeviceManaged(deviceInfo.Serial, deviceInfo.Description, deviceInfo.DeviceType))
                              .ToList();
        }

        /// <summary>
        /// Takes the product's sequence list, or null if the product has no entry. The current
        /// SelectedSequence is kept if the list holds it, ignoring case; otherwise the default name
        /// is tried. The chosen entry keeps the list's spelling, or becomes null if there is no
        /// match. With the list Full Run and sequence, a saved full run becomes Full Run, a saved X
        /// becomes sequence, and without a sequence entry the result is null.
        /// </summary>
        private void UpdateSequenceForProductConfiguration(IFpcProductConfiguration productConfiguration)
        {
            SequencesForSelectedProduct = _sequenceDictionary.ContainsKey(productConfiguration) ? _sequenceDictionary[productConfiguration] : null;
            string desiredSequence = DefaultSequence;
            if (!string.IsNullOrWhiteSpace(SelectedSequence) && (SequencesForSelectedProduct?.Any(sequenceName => string.Equals(sequenceName, SelectedSequence, StringComparison.InvariantCultureIgnoreCase)) == true))
            {
                desiredSequence = SelectedSequence;
            }
            SelectedSequence = SequencesForSelectedProduct?.FirstOrDefault(sequenceName => string.Equals(sequenceName, desiredSequence, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// The result is lazy, so each enumeration creates new DeviceInfo objects and calls
        /// includeInTest again for every serial.
        /// </summary>
        private static IEnumerable<DeviceInfo> CreateConnectedDeviceInfoList(IEnumerable<FpcDeviceManaged> connectedDevices, Func<string, bool> includeInTest)
        {
            return connectedDevices.Select(device => new DeviceInfo(device.SerialNumber, device.Description, includeInTest(device.SerialNumber), device.Type));
        }

        /// <summary>
        /// The prefix test is case-sensitive, so the file abc_Full.xml is listed only under the
        /// product name abc and not under ABC.
        /// </summary>
        private static IEnumerable<string> GetSequencesForProduct(string supportedProduct, FileInfo[] xmlFiles)
        {
            // The product name must be followed by an underscore, so "AB" does not claim the files
            // of "ABC", and a name with no underscore is no sequence.
            return xmlFiles.Where(info => info.Name.StartsWith(supportedProduct + "_"))
                           .Select(CleanUpSequenceString);
        }

        private static string CleanUpSequenceString(FileInfo info)
        {
            // Takes the part of the file name from the first underscore on, turns the remaining
            // underscores into spaces and drops ".xml". For example "ABC_Full_Run.xml" gives "Full
            // Run". GetSequencesForProduct passes only names with an underscore.
            return info.Name.Substring(info.Name.IndexOf('_')).Replace('_', ' ').Replace(".xml", "").Trim();
        }

        /// <summary>
        /// Returns the first configuration, in ProductConfigurations order, whose Description
        /// starts with the name. First throws InvalidOperationException when none does, and
        /// InitializeProducts catches it.
        /// </summary>
        private static IFpcProductConfiguration FindProductConfiguration(string supportedProduct, ISupportedFpcProducts supportedFpcProducts)
        {
            return supportedFpcProducts.ProductConfigurations.First(configuration => FoundProduct(configuration, supportedProduct));
        }

        /// <summary>
        /// Distinct compares names ordinally and case-sensitively, so abc_x.xml and ABC_y.xml give
        /// two names. Both can resolve to the same configuration through the case-insensitive
        /// FoundProduct, and the second is then skipped as a duplicate key.
        /// </summary>
        private static IEnumerable<string> GetProductList(IEnumerable<FileInfo> xmlFiles)
        {
            return xmlFiles.Select(ExtractProductNameFromFileName).Distinct();
        }

        /// <summary>
        /// ChangeExtension with an empty string keeps a trailing dot, and the split then keeps the
        /// part before the first underscore. For example, ABC_Full_Run.xml becomes ABC_Full_Run.
        /// and then ABC.
        /// </summary>
        private static string ExtractProductNameFromFileName(FileInfo info)
        {
            return Path.ChangeExtension(info.Name, "").Split('_')[0];
        }

        /// <summary>
        /// Looks for SequencerFiles under the process's current directory. DirectoryInfo.GetFiles
        /// throws DirectoryNotFoundException when that folder does not exist, and the exception
        /// comes out of the constructor.
        /// </summary>
        private static FileInfo[] GetXmlFiles()
        {
            var directoryInfo = new DirectoryInfo(Path.Combine(Directory.GetCurrentDirectory(), "SequencerFiles"));
            return directoryInfo.GetFiles("*.xml");
        }

        /// <summary>
        /// An invariant-culture, case-insensitive prefix match. For example, a Description of ABC
        /// Sensor matches the name abc, and also a shorter name such as AB.
        /// </summary>
        private static bool FoundProduct(IFpcProductConfiguration configuration, string supportedProduct)
        {
            return configuration.Description.StartsWith(supportedProduct, true, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
