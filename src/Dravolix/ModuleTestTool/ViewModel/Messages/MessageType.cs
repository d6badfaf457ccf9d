/*
 * Message kinds for view model messaging; Default is the enum's zero value.
 */
namespace Dravolix.ModuleTestTool.ViewModel.Messages
{
    public enum MessageType
    {
        Default,
        ViewLoaded,
        EngineeringMode,
        TestIsRunning,
        TestIsFinished,
    }
}
