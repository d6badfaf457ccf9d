/*
 * Describes one connected device's view model: pass and fail counters, the last test status,
 * messages, executing tests, the approve/reject and capacitance prompts, module id validation, and
 * commands to run, cancel, approve, reject and refresh. State enumerates the values exposed
 * through MachineState. TestStatus is the summary of the last test result.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Sequencer.Data.Interface;
using TestsModule.Data;
using TestsModule.Enums;

namespace Dravolix.ModuleTestTool.ViewModel.Interface
{
    /// <summary>
    /// Exposed through MachineState; Unconfigured is the enum's zero value and so the default.
    /// </summary>
    public enum State
    {
        Unconfigured,
        Configured,
        InputId,
        WaitForStartTest,
        TestRunning,
    }

    /// <summary>
    /// Each Description attribute carries the display text for its status, for example "Test
    /// failed" for Failed.
    /// </summary>
    public enum TestStatus
    {
        [Description("No previous test")]
        NoPreviousTest,
        [Description("Test running")]
        Running,
        [Description("Test successful")]
        Successful,
        [Description("Test failed")]
        Failed,
    }

    public interface IConnectedDeviceViewModel
    {
        uint NumberOfSuccessfulTests { get; }
        uint NumberOfFailedTests { get; }
        TestStatus TestStatus { get; }
        string UserAction { get; }
        IImageControlViewModel ImageControlViewModel { get; }
        string UniqueModuleId { get; set; }
        /// <summary>
        /// Settable, unlike most members here, so the device behind the view model can be assigned
        /// after construction.
        /// </summary>
        IConnectedDevice ConnectedDevice { get; set; }
        bool IsApproveRejectUiVisible { get; }
        string ApproveRejectMessage { get; }
        string UpdatedPixelValue { get; }
        bool IsCapacitanceUiVisible { get; }
        bool IsEngineeringVisible { get; }
        string CapacitanceText { get; }
        FixtureControlWaitEvent FixtureStatus { get; }
        ObservableCollection<TextMessage> Messages { get; }
        ObservableCollection<IExecutingTestViewModel> ExecutingTests { get; }
        IExecutingTestViewModel SelectedExecutingTest { get; }
        bool HasModuleIdErrors { get; }
        string ModuleIdError { get; }
        bool IsTestRunning { get; }
        State MachineState { get; }
        /// <summary>
        /// Close and Open are the only non-command methods on this contract.
        /// </summary>
        void Close();
        void Open();
        ICommand RunTestCommand { get; }
        ICommand CancelTestCommand { get; }
        ICommand ApproveCommand { get; }
        ICommand RejectCommand { get; }
        ICommand RefreshStateCommand { get; }
    }
}
