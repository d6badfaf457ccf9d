/*
 * Backs the station setup dialog. It exposes the connected devices, the supported product
 * configurations, the control sequences and the log file settings to choose from. It offers
 * refresh, apply and cancel commands and builds a StationConfiguration asynchronously from the
 * current choices. DialogResult is nullable, matching a dialog result that may still be unset.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using ModuleTestTool.Data;
using Sequencer.Enums;
using TestsModule.Interface;

namespace Dravolix.ModuleTestTool.ViewModel.Interface
{
    public interface IConfigureTestStationViewModel
    {
        ObservableCollection<LogFileSavingSetting> LogFileSettings { get; }
        ObservableCollection<DeviceInfo> AllDevices { get; }
        ObservableCollection<IFpcProductConfiguration> SupportedProductConfigurations { get; }
        List<ControlSequence> ControlSequences { get; }

        IFpcProductConfiguration ProductConfigurationUnderTest { get; set; }
        List<string> SequencesForSelectedProduct { get; }
        string SelectedSequence { get; set; }
        bool? DialogResult { get; set; }
        UniqueModuleIdSetting UniqueModuleIdSetting{ get; set; }
        LogFileSavingSetting SelectedLogFileSavingSetting { get; set; }
        ControlSequence SelectedControlSequence { get; set; }
        bool IsRefreshingDevices { get; }
        bool ShowStationConfigurationOnStartup { get; set; }
        ICommand RefreshDeviceListCommand { get; }
        ICommand ApplyCommand { get; }
        ICommand CancelCommand { get; }
        /// <summary>
        /// Returns a Task, so the caller awaits the result; the StationConfiguration carries the
        /// devices, product, identification, log file, GPIO and sequence settings.
        /// </summary>
        Task<StationConfiguration> CreateStationConfigurationAsync();
    }
}
