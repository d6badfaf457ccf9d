using System.Windows;
using Dravolix.ModuleTestTool.Service.Interface;

namespace Dravolix.ModuleTestTool.Service
{
    /// <summary>
    /// Class used for showing message boxes without using statics on MessageBox in viewmodels
    /// </summary>
    public class MessageBoxService : IMessageBoxService
    {
        /// <summary>
        /// Caption used when the caller gives none.
        /// </summary>
        private const string DefaultCaption = "Module Test Tool";

        /// <inheritdoc />
        public MessageBoxResult Show(string message)
        {
            // Called from worker threads in places, so callers decide whether to marshal to the UI
            // thread.
            return MessageBox.Show(message, DefaultCaption);
        }

        /// <inheritdoc />
        public MessageBoxResult Show(string message, string caption)
        {
            return MessageBox.Show(message, caption);
        }
    }
}
