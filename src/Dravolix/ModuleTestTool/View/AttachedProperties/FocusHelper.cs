/*
 * Provides an attached bool property that gives an element focus when it is set to true and then
 * sets itself back to false. Because it resets, each later set to true is a new change, so the
 * element takes focus again each time. The focus call is queued on the element's dispatcher rather
 * than run inside the property-change callback.
 */
using System.Windows;
using System.Windows.Input;

namespace Dravolix.ModuleTestTool.View.AttachedProperties
{
    public class FocusHelper : DependencyObject
    {
        /// <summary>
        /// Registered under the name "Focus", with a default of false and FocusChanged as its
        /// change callback.
        /// </summary>
        public static readonly DependencyProperty SetFocusProperty =
            DependencyProperty.RegisterAttached("Focus", typeof(bool), typeof(FocusHelper),
                new PropertyMetadata(false, FocusChanged));

        public static void SetFocus(DependencyObject targetObject, bool value) =>
            targetObject.SetValue(SetFocusProperty, value);

        public static bool GetFocus(DependencyObject targetObject) =>
            (bool)targetObject.GetValue(SetFocusProperty);

        private static void FocusChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs eventArgs)
        {
            // Objects that are not UIElements are ignored, and so is the reset to false made
            // below.
            if (dependencyObject is not UIElement associatedElement || eventArgs.NewValue == null || !(bool)eventArgs.NewValue)
                return;

            SetFocusOnAssociatedObject(associatedElement);
            // Setting the value back to false lets the next true count as a change. This nested
            // change comes in as false and returns at the check above.
            dependencyObject.SetValue(SetFocusProperty, false);
        }

        private static void SetFocusOnAssociatedObject(UIElement targetElement)
        {
            // InvokeAsync queues the focus change, so it runs after the current callback has
            // returned. It sets the element as the focused element of its own focus scope.
            targetElement.Dispatcher.InvokeAsync(() =>
            {
                var focusScope = FocusManager.GetFocusScope(targetElement);
                FocusManager.SetFocusedElement(focusScope, targetElement);
            });
        }
    }
}
