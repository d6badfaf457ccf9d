/*
 * Shows WPF message boxes, with or without a caption, and returns the result.
 */
using System.Windows;

namespace Dravolix.ModuleTestTool.Service.Interface
{
    public interface IMessageBoxService
    {
        MessageBoxResult Show(string message);

        MessageBoxResult Show(string message, string caption);
    }
}
