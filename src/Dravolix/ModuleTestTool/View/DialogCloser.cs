/*
 * Lets a binding close a dialog: when the attached DialogResult value changes on a Window, the
 * change handler copies it to that window's DialogResult; on any other element the value is stored
 * but has no effect.
 */
using System.Windows;

namespace Dravolix.ModuleTestTool.View
{
    /// <summary>
    /// A helper class for managing DialogResult in a View-Model-First scenario.
    /// </summary>
    public static class DialogCloser
    {
        #region DependencyProperty Declarations
        public static readonly DependencyProperty DialogResultProperty =
            DependencyProperty.RegisterAttached(
                "DialogResult",
                typeof(bool?),
                typeof(DialogCloser),
                new PropertyMetadata(DialogResultChanged));
        #endregion

        #region DependencyProperty Handlers
        /// <summary>
        /// Runs only when the value actually changes, so setting the same result twice does nothing
        /// the second time.
        /// </summary>
        private static void DialogResultChanged(
          DependencyObject dependencyObject,
          DependencyPropertyChangedEventArgs eventArgs)
        {
            if (dependencyObject is Window window)
            {
                window.DialogResult = eventArgs.NewValue as bool?;
            }
        }
        #endregion

        #region Helper Methods
        public static void SetDialogResult(Window window, bool? value)
        {
            // A null window is ignored.
            window?.SetValue(DialogResultProperty, value);
        }
        #endregion
    }
}
