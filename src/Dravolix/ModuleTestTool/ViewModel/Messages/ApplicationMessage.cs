/*
 * Messenger payload carrying a message type and an engineering-mode flag.
 */
namespace Dravolix.ModuleTestTool.ViewModel.Messages
{
    public class ApplicationMessage
    {
        public MessageType MessageType { get; set; }

        public bool EngineeringMode { get; set; }
    }
}
