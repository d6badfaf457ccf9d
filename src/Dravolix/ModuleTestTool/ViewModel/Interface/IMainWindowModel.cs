/*
 * Exposes only the window title.
 */
namespace Dravolix.ModuleTestTool.ViewModel.Interface
{
    public interface IMainWindowModel
    {
        string Title { get; }
    }
}
