/*
 * Dialog window where the operator picks a product, a sequence file for it, a control sequence and
 * the connected devices to test. Callers read the choices through its public properties and
 * getters once DialogResult is set. The constructor scans the SequencerFiles folder for *.xml
 * files and groups them by the text before the first underscore. It matches each group to a
 * supported product configuration and fills the product list, and selecting a product fills the
 * sequence list from _sequenceDictionary. Device enumeration runs on a worker thread and passes
 * every change to AllDevices through the Dispatcher. Apply checks that a product and at least one
 * device are chosen, then saves the station configuration and the chosen product before closing.
 */
using ModuleTestTool.Control;
using ModuleTestTool.Data;
using ModuleTestTool.Models;
using Sequencer.Enums;
using SensorApiNet;
using SensorApiNet.Enums;
using SensorApiNet.Exception;
using SensorApiNet.Interface;
using Logger;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using TestsModule.Data;
using TestsModule.Interface;
using MessageBox = System.Windows.MessageBox;

namespace ModuleTestTool.Views
{
    public partial class ConfigureTestStation : Window, INotifyPropertyChanged
    {
        private readonly ILog _log;
        private readonly FileConfiguration _fileConfiguration;
        /// <summary>
        /// Keys are the product configurations shown in ProductListBox, and values are the cleaned
        /// sequence names found for each. GenerateProductList fills it and GenerateSequencesListFor
        /// reads it, so every listed product has a key here.
        /// </summary>
        private readonly Dictionary<IFpcProductConfiguration, List<string>> _sequenceDictionary;
        private ListBoxItem _selectedProduct;
        private ListBoxItem _selectedSequence;
        private List<ControlSequence> _controlSequences;
        /// <summary>
        /// Changed only on the UI thread through the CheckAccess/Dispatcher helpers below, because
        /// device enumeration runs on a worker thread.
        /// </summary>
        public ObservableCollection<DeviceInfo> AllDevices { get; set; }
        /// <summary>
        /// These two properties are set by Apply_Click and stay null until Apply is clicked.
        /// </summary>
        public List<FpcDeviceManaged> DevicesToExport { get; private set; }
        public FpcProductConfiguration ProductConfigurationUnderTest { get; private set; }
        /// <summary>
        /// Fixed to MassProduction; nothing in this class changes it.
        /// </summary>
        public ProductionMode ProductionMode => ProductionMode.MassProduction;
        public ISensorApiNative SensorApiNative { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public ListBoxItem SelectedProduct
        {
            get => _selectedProduct;
            set
            {
                if (_selectedProduct == value) return;

                _selectedProduct = value;
                // The sequence list is rebuilt before this property's own change is raised, so
                // SelectedSequence has already changed when listeners see SelectedProduct change.
                GenerateSequencesListFor(_selectedProduct.Tag as IFpcProductConfiguration);
                OnPropertyChanged(nameof(SelectedProduct));
            }
        }

        public ListBoxItem SelectedSequence
        {
            get => _selectedSequence;
            set
            {
                if (_selectedSequence == value) return;

                _selectedSequence = value;
                OnPropertyChanged(nameof(SelectedSequence));
            }
        }

        private UniqueModuleIdSetting _uniqueModuleIdSetting;
        /// <summary>
        /// Unlike the two properties above, the setter raises PropertyChanged even when the value
        /// is unchanged.
        /// </summary>
        public UniqueModuleIdSetting UniqueModuleIdSetting
        {
            get => _uniqueModuleIdSetting;
            set
            {
                _uniqueModuleIdSetting = value;
                OnPropertyChanged(nameof(UniqueModuleIdSetting));
            }
        }

        private readonly TestStationConfigurationHandler _testStationConfigurationHandler; 

        /// <summary>
        /// Order matters here: controls exist only after InitializeComponent, and AllDevices must
        /// exist before the worker thread starts clearing and filling it. _sequenceDictionary must
        /// exist before GenerateProductList, whose SelectedProduct assignment reads it.
        /// </summary>
        public ConfigureTestStation(ILog log, List<ControlSequence> controlSequences, string selectedSequence)
        {
            if (log == null) throw new ArgumentNullException(nameof(log));

            _log = log;
            _controlSequences = controlSequences;

            InitializeComponent();
            AllDevices = new ObservableCollection<DeviceInfo>();
            _fileConfiguration = new FileConfiguration();

            // Lets the XAML bindings resolve to this window's own properties.
            DataContext = this;

            UpdateNumberOfDevices(0);
            RefreshListInThread();

            var supportedFpcProducts = new SupportedFpcProducts();
            _sequenceDictionary = new Dictionary<IFpcProductConfiguration, List<string>>();

            var stationSetup = GetStationSetup(supportedFpcProducts);
            GenerateProductList(supportedFpcProducts, stationSetup.LastTestedProduct);
            SetControlSequenceInGui(controlSequences, selectedSequence);

            _testStationConfigurationHandler = new TestStationConfigurationHandler(_log);
            // Shows the stored setting so that Apply can write it back unchanged or edited.
            UniqueModuleIdSetting = _testStationConfigurationHandler.Read().Identification.UniqueModuleIdSetting;            
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Any exception while loading falls back to a setup built from the first supported product
        /// configuration, after telling the user and logging it as fatal.
        /// </summary>
        private StationSetup GetStationSetup(SupportedFpcProducts supportedFpcProducts)
        {
            try
            {
                return _fileConfiguration.LoadStationSetup(supportedFpcProducts);
            }
            catch (Exception e)
            {
                MessageBox.Show(
                    "Could not load the station setup configuration, make sure it's correct.Check log for more details. Using default setup.");
                _log.Fatal("Could not load the station setup configuration. Make sure it's correct Expception: " + e,
                    "GetStationSetup");
                return new StationSetup(supportedFpcProducts.ProductConfigurations[0]);
            }
        }

        /// <summary>
        /// Example: files ABC_x.xml and ABC_y.xml give one product ABC with sequences "x" and "y".
        /// It is listed only if some configuration's description starts with ABC. The last tested
        /// product is preselected when it is in the list.
        /// </summary>
        private void GenerateProductList(SupportedFpcProducts supportedFpcProducts, FpcProductConfiguration lastTestedProductConfiguration)
        {
            _sequenceDictionary.Clear();
            var indexToSelect = 0;
            var xmlFiles = GetXmlFiles();

            foreach (var supportedProduct in GetProductList(xmlFiles))
            {
                var sequences = GetSequencesForProduct(supportedProduct, xmlFiles);

                try
                {
                    // First throws InvalidOperationException when no description matches the file
                    // prefix, which the first catch below logs and skips.
                    var productConfiguration = FindProductConfiguration(supportedProduct, supportedFpcProducts);
                    // Add throws ArgumentException when two file prefixes resolve to the same
                    // configuration; the later one is then skipped below.
                    _sequenceDictionary.Add(productConfiguration, new List<string>(sequences));

                    var item = new ListBoxItem { Tag = productConfiguration, Content = productConfiguration.GetDescription() };
                    ProductListBox.Items.Add(item);
                    if (productConfiguration == lastTestedProductConfiguration)
                    {
                        indexToSelect = ProductListBox.Items.IndexOf(item);
                    }
                }
                catch (InvalidOperationException)
                {
                    _log.Debug($"Could not find a supported product named {supportedProduct}", "GenerateProductList");
                }
                catch (ArgumentException)
                {
                    _log.Debug($"The product named {supportedProduct} is listed already", "GenerateProductList");
                }
            }
            // If no product was added, none is selected and Apply asks for one. If the last tested
            // product is not listed, the first product is selected.
            if (ProductListBox.Items.Count > 0)
            {
                SelectedProduct = ProductListBox.Items[indexToSelect] as ListBoxItem;
            }
        }

        /// <summary>
        /// When several descriptions start with the same prefix, the first in ProductConfigurations
        /// wins.
        /// </summary>
        private static FpcProductConfiguration FindProductConfiguration(string supportedProduct, SupportedFpcProducts supportedFpcProducts)
        {
            return supportedFpcProducts.ProductConfigurations.First(configuration =>FoundProduct(configuration, supportedProduct));
        }

        private static IEnumerable<string> GetSequencesForProduct(string supportedProduct, FileInfo[] xmlFiles)
        {
            // The product name must be followed by an underscore, so files for a product whose name
            // starts with another product's name are listed under that product alone, and a name
            // with no underscore is no sequence.
            return xmlFiles
                .Where(info => info.Name.StartsWith(supportedProduct + "_"))
                .Select(CleanUpSequenceString);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            RefreshListInThread();
        }

        /// <summary>
        /// Each click starts a new thread; the worker disables the refresh button itself as its
        /// first step.
        /// </summary>
        private void RefreshListInThread()
        {
            new Thread(RefreshList)
            {
                Name = "Refresh Devices"
            }.Start();
        }

        /// <summary>
        /// From a worker thread it re-runs itself through the synchronous Dispatcher.Invoke, so the
        /// controls have changed before the worker goes on.
        /// </summary>
        private void EnableGui(bool enableGui)
        {
            if (CheckAccess())
            {
                if (enableGui)
                {
                    BusyAnim.Visibility = Visibility.Hidden;
                    ProductListBox.IsEnabled = true;
                    ButtonRefresh.IsEnabled = true;
                    ButtonUseThisConfiguration.IsEnabled = true;
                    ButtonCancel.IsEnabled = true;
                }
                else
                {
                    BusyAnim.Visibility = Visibility.Visible;
                    ProductListBox.IsEnabled = false;
                    ButtonRefresh.IsEnabled = false;
                    ButtonUseThisConfiguration.IsEnabled = false;
                    ButtonCancel.IsEnabled = false;
                }
            }
            else
            {
                Dispatcher.Invoke(() => EnableGui(enableGui));
            }
        }

        /// <summary>
        /// Runs on the worker thread and queries three back ends in turn. A SensorApiException from
        /// one is logged and the next is still tried. numberOfDevices counts only the devices
        /// actually added.
        /// </summary>
        private void RefreshList()
        {
            EnableGui(false);
            ClearAllDevices();

            var numberOfDevices = 0;
            HideDeviceNotProgrammedLabel();
            try
            {
                IConnectedDeviceList connectedDeviceList = new ConnectedDeviceList(_log, new SensorApiNativeDesktop());

                foreach (var device in connectedDeviceList.GetConnectedDevices())
                {
                    // Only the first back end reports a device with an empty serial number, by
                    // showing the not-programmed label.
                    if (device.SerialNumber.Length > 0)
                    {
                        AddToAllDevices(device.SerialNumber, device.Description, device.Type);
                        numberOfDevices++;
                    }
                    else
                    {
                        DisplayDeviceNotProgrammedLabel();
                    }
                }
            }
            catch (SensorApiException e)
            {
                _log.Error("Exception cought trying to enumerate hal_ftdi devices.", e, "RefreshList");
                _log.Info("FTDI driver is probably not installed. Please install FTDI-driver, connect the FTDI-card (USB->SPI bridge) and wait for it to be installed. Then refresh the list.", "RefreshList");
            }

            try
            {
                IConnectedDeviceList connectedDeviceList = new ConnectedDeviceList(_log, new SensorApiNativeSensorController());

                foreach (var device in connectedDeviceList.GetConnectedDevices())
                {
                    // A serial already in the list is neither added nor counted a second time.
                    if (device.SerialNumber.Length > 0 && AllDevicesContains(device.SerialNumber) == false)
                    {
                        AddToAllDevices(device.SerialNumber, device.Description, device.Type);
                        numberOfDevices++;
                    }
                }
            }
            catch (SensorApiException e)
            {
                _log.Error("Exception caught trying to enumerate hal_sc devices.", e, "RefreshList");
            }

            try
            {
                IConnectedDeviceList connectedDeviceList = new ConnectedDeviceList(_log, new SensorApiNativeMtc());

                foreach (var device in connectedDeviceList.GetConnectedDevices())
                {
                    // Unlike the second back end, this one adds devices without checking for
                    // serials already listed.
                    if (device.SerialNumber.Length > 0)
                    {
                        AddToAllDevices(device.SerialNumber, device.Description, device.Type);
                        numberOfDevices++;
                    }
                }
            }
            catch (SensorApiException e)
            {
                _log.Error("Exception caught trying to enumerate Mtc 2 devices.", e, "RefreshList");
            }

            UpdateNumberOfDevices(numberOfDevices);
            EnableGui(true);
        }

        private void DisplayDeviceNotProgrammedLabel()
        {
            Dispatcher.Invoke(() =>
            {
                DeviceNotProgrammedLabel.Visibility = Visibility.Visible;
            });
        }

        private void HideDeviceNotProgrammedLabel()
        {
            Dispatcher.Invoke(() =>
            {
                DeviceNotProgrammedLabel.Visibility = Visibility.Hidden;
            });
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            MessageBox.Show("FTDI device not useable by MTT. This may caused by:\n\n" +
                            "1. The driver is not fully installed, please wait a few seconds after you connected the device for the driver fully installed and press the Refresh button again\n\n" +
                            "2. The device's EEPROM is not programed. MTT uses a unique ID to identify a device. Please use FT_Prog utility or other tools to program the EEPROM of your device. You can download FT_Prog by following this link:" +
                            "http://www.ftdichip.com/ " +
                            "After programed the EEPROM, please reconnect your device and press the Refresh button.", "Warning");
        }

        /// <summary>
        /// Off the UI thread this posts the update with BeginInvoke and does not wait, unlike the
        /// other helpers, which use Invoke.
        /// </summary>
        private void UpdateNumberOfDevices(int numberOfDevices)
        {
            if (CheckAccess())
            {
                LabelNumberOfDevices.Content = "Total number of devices: " + numberOfDevices;
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateNumberOfDevices(numberOfDevices)));
            }
        }

        private void ClearAllDevices()
        {
            if (CheckAccess())
            {
                AllDevices.Clear();
            }
            else
            {
                Dispatcher.Invoke(ClearAllDevices);
            }
        }

        private void AddToAllDevices(string serial, string description, FpcDeviceType deviceType)
        {
            if (CheckAccess())
            {
                AllDevices.Add(new DeviceInfo(serial, description, true, deviceType));
            }
            else
            {
                Dispatcher.Invoke(() => AddToAllDevices(serial, description, deviceType));
            }
        }

        /// <summary>
        /// Linear search with exact, case-sensitive string comparison.
        /// </summary>
        private bool AllDevicesContains(string serial)
        {
            foreach (var device in AllDevices)
            {
                if (device.Serial.Equals(serial))
                    return true;
            }

            return false;
        }        

        /// <summary>
        /// Reads the whole stored configuration and writes it back, so sections other than these
        /// two fields are kept. The sequence name is taken from the combo box text.
        /// </summary>
        private void UpdateStationConfiguration()
        {
            var stationConfiguration = _testStationConfigurationHandler.Read();
            stationConfiguration.Identification.UniqueModuleIdSetting = UniqueModuleIdSetting;
            stationConfiguration.ControlSequences.SelectedSequence = ControlSequenceComboBox.Text;
            _testStationConfigurationHandler.Write(stationConfiguration);
        }

        /// <summary>
        /// Both properties are assigned before validation, so they hold the last attempt even when
        /// a message is shown instead. Setting DialogResult to true closes a window opened with
        /// ShowDialog.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            ProductConfigurationUnderTest = GetProductFromListBox();
            DevicesToExport = GetDevicesToExport();

            if (ProductConfigurationUnderTest == null)
            {
                MessageBox.Show("You have to choose a product to start test");
            }
            else if (DevicesToExport.Count == 0)
            {
                MessageBox.Show("You have to choose at least one device in your configuration");
            }
            else
            {
                UpdateStationConfiguration();
                _fileConfiguration.UpdateStationSetup(ProductConfigurationUnderTest.Product);
                DialogResult = true;
            }
        }

        /// <summary>
        /// Only rows marked IncludeInTest are exported; each is passed 0 as its last constructor
        /// argument.
        /// </summary>
        private List<FpcDeviceManaged> GetDevicesToExport()
        {
            var devicesToExport = new List<FpcDeviceManaged>();

            foreach (var device in AllDevices)
            {
                if (device.IncludeInTest)
                {
                    devicesToExport.Add(new FpcDeviceManaged(device.Serial, device.Description, device.DeviceType, 0));
                }
            }
            return devicesToExport;
        }

        /// <summary>
        /// Names are added in list order and the one equal to selectedSequence is selected,
        /// otherwise the first. If names repeat, the last match wins. An empty list leaves the
        /// combo box with no selection.
        /// </summary>
        private void SetControlSequenceInGui(List<ControlSequence> controlSequences, string selectedSequence)
        {
            if (controlSequences.Count < 1) return;

            var indexToSelect = 0;

            foreach (var controlSequence in controlSequences)
            {
                var index = ControlSequenceComboBox.Items.Add(controlSequence.Name);

                if (controlSequence.Name.Equals(selectedSequence))
                {
                    indexToSelect = index;
                }
            }
            ControlSequenceComboBox.SelectedIndex = indexToSelect;
        }

        /// <summary>
        /// Returns null when nothing is selected or no sequence name equals the selected value; the
        /// next method works the same way.
        /// </summary>
        public string GetControlSequencePath()
        {
            return _controlSequences.FirstOrDefault(p => p.Name.Equals(ControlSequenceComboBox.SelectedValue))?.Path;
        }

        public string GetFixtureControlDllPath()
        {
            return _controlSequences.FirstOrDefault(p => p.Name.Equals(ControlSequenceComboBox.SelectedValue))?.FixtureControlDllPath;
        }

        /// <summary>
        /// Returns null when nothing is selected or the Tag is not an FpcProductConfiguration; any
        /// exception also gives null.
        /// </summary>
        private FpcProductConfiguration GetProductFromListBox()
        {
            try
            {
                var selectedProduct = ProductListBox.SelectedItem as ListBoxItem;
                return selectedProduct?.Tag as FpcProductConfiguration;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Example: sequences "" and "fast mode" are shown as "Default" and "Fast mode", and
        /// "Default" is selected. A sequence named "sequence" is also shown as "Default". With no
        /// such entry the first item is selected.
        /// </summary>
        private void GenerateSequencesListFor(IFpcProductConfiguration selectedProduct)
        {
            var indexToSelect = 0;
            var counter = 0;

            SequenceListBox.Items.Clear();

            foreach (var sequence in _sequenceDictionary[selectedProduct])
            {
                var viewName = sequence;

                if (sequence.Equals("sequence") || sequence.Length == 0)
                {
                    viewName = "default";
                    indexToSelect = counter;
                }

                // viewName is never empty here because empty names were replaced by "default". The
                // Tag below keeps the raw name for GetSequenceFileName.
                viewName = viewName.First().ToString().ToUpper() + viewName.Substring(1);
                SequenceListBox.Items.Add(new ListBoxItem { Tag = sequence, Content = viewName });
                counter++;
            }
            SelectedSequence = SequenceListBox.Items[indexToSelect] as ListBoxItem;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Rebuilds the relative file path from the product name and the raw sequence tag, turning
        /// spaces into underscores. Example: name "abc" and tag "fast mode" give
        /// SequencerFiles\ABC_fast_mode.xml, and an empty tag gives ABC_.xml.
        /// </summary>
        public string GetSequenceFileName()
        {
            var fpcProductConfiguration = SelectedProduct.Tag as IFpcProductConfiguration;
            var productNameString = fpcProductConfiguration.GetProductName().ToUpperInvariant();

            var sequenceString = SelectedSequence.Tag as string;

            return Path.Combine("SequencerFiles", $"{productNameString}_{sequenceString}.xml".Replace(' ', '_'));
        }

        /// <summary>
        /// The folder is resolved against the current working directory, not the executable's
        /// folder.
        /// </summary>
        private static FileInfo[] GetXmlFiles()
        {
            var directoryInfo = new DirectoryInfo(Path.Combine(Directory.GetCurrentDirectory(), "SequencerFiles"));
            return directoryInfo.GetFiles("*.xml");
        }

        /// <summary>
        /// Distinct leaves one entry per prefix even when many files share it.
        /// </summary>
        private static IEnumerable<string> GetProductList(FileInfo[] xmlFiles)
        {
            return xmlFiles.Select(ExtractProductNameFromFileName).Distinct();
        }

        /// <summary>
        /// Takes the text before the first underscore, so ABC_fast_mode.xml gives ABC.
        /// </summary>
        private static string ExtractProductNameFromFileName(FileInfo info)
        {
            return Path.ChangeExtension(info.Name, "").Split('_')[0];
        }

        private static string CleanUpSequenceString(FileInfo info)
        {
            // The substring starts at the first underscore, which then becomes a space and is
            // trimmed away, so "FPC1021_fast_mode.xml" gives "fast mode". GetSequencesForProduct
            // passes only names with an underscore.
            return info.Name.Substring(info.Name.IndexOf('_')).Replace('_', ' ').Replace(".xml", "").Trim();
        }

        /// <summary>
        /// Case-insensitive prefix test on the description with invariant culture, so prefix "abc"
        /// matches a description starting with "ABC".
        /// </summary>
        private static bool FoundProduct(FpcProductConfiguration configuration, string supportedProduct)
        {
            return configuration.GetDescription().StartsWith(supportedProduct, ignoreCase: true, culture: CultureInfo.InvariantCulture);
        }
    }
}
