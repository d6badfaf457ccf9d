/*
 * Shows the station configuration window modally, owned by the application's main window, and
 * returns its dialog result: true, false or null.
 */
using System.Windows;
using Dravolix.ModuleTestTool.Service.Interface;
using Dravolix.ModuleTestTool.View;

namespace Dravolix.ModuleTestTool.Service
{
    public class ConfigureStationDialogService : IConfigureStationDialogService
    {
        public bool? OpenConfigureStationDialog()
        {
            var stationConfigurationWindow = new ConfigureStationWindow {Owner = Application.Current.MainWindow};
            return stationConfigurationWindow.ShowDialog();
        }
    }
}
