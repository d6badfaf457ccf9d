/*
 * Backs the main test screen: the chosen product, sequence and test level, loading and
 * engineering-mode flags, the connected device view models, and commands for station setup,
 * running all tests and toggling log view mode.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ProdTestLibNet.Enums;

namespace Dravolix.ModuleTestTool.ViewModel.Interface
{
    public interface IModuleTestToolViewModel
    {
        string ProductUnderTest { get; }
        string SelectedSequence { get; }
        fpc_test_level_t SelectedTestMode { get; }
        bool IsUiEnabled { get; }
        bool IsLoadingConfiguration { get; }
        bool IsEngineeringModeEnabled { get; }
        ObservableCollection<IConnectedDeviceViewModel> ConnectedDevices { get; }
        ICommand StationSetupCommand { get; }
        ICommand RunAllTestsCommand { get; }
        ICommand ToggleLogViewModeCommand { get; }
    }
}
