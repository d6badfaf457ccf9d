/*
 * Opens the station configuration dialog and returns its nullable result, which may be unset.
 */
namespace Dravolix.ModuleTestTool.Service.Interface
{
    public interface IConfigureStationDialogService
    {
        bool? OpenConfigureStationDialog();
    }
}
