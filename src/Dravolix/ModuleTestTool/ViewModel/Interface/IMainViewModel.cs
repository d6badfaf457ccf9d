/*
 * Exposes a UI enable flag and a command for the loaded event of the main view.
 */
using System.Windows.Input;

namespace Dravolix.ModuleTestTool.ViewModel.Interface
{
    public interface IMainViewModel
    {
        bool IsUiEnabled { get; }
        ICommand LoadedCommand { get; }
    }
}
