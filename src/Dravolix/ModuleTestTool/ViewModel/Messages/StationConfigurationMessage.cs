/*
 * Messenger payload carrying one station configuration between view models.
 */
using ModuleTestTool.Data;

namespace Dravolix.ModuleTestTool.ViewModel.Messages
{
    public class StationConfigurationMessage
    {
        public StationConfiguration StationConfiguration { get; set; }
    }
}
