/*
 * A TextBox behavior that focuses the box once after it loads. If the box is hidden or disabled at
 * that point, it waits for the next change of visibility and then of enablement. Each handler
 * unsubscribes itself before it runs, so the box is focused at most once per attach.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace Dravolix.ModuleTestTool.View.Behaviors
{
    public class TextBoxFocusOnLoadBehavior : Behavior<TextBox>
    {
        protected override void OnAttached()
        {
            AssociatedObject.Loaded += OnLoaded;
            base.OnAttached();
        }

        protected override void OnDetaching()
        {
            AssociatedObject.Loaded -= OnLoaded;
            base.OnDetaching();
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Unsubscribing first means later Loaded events, such as after the box is re-parented,
            // do not focus it again.
            AssociatedObject.Loaded -= OnLoaded;

            if(!AssociatedObject.IsVisible)
            {
                // The handler runs on the next change of IsVisible, whichever way that change
                // goes.
                AssociatedObject.IsVisibleChanged += OnVisibleChanged;
                return;
            }

            if(!AssociatedObject.IsEnabled)
            {
                AssociatedObject.IsEnabledChanged += OnEnabledChanged;
                return;
            }

            SetFocus();
        }

        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The box can be visible yet still disabled, so enablement is checked before focusing.
            AssociatedObject.IsVisibleChanged -= OnVisibleChanged;

            if(!AssociatedObject.IsEnabled)
            {
                AssociatedObject.IsEnabledChanged += OnEnabledChanged;
                return;
            }

            SetFocus();
        }

        private void OnEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // As with visibility, the next IsEnabled change triggers focus whichever way it goes.
            AssociatedObject.IsEnabledChanged -= OnEnabledChanged;

            SetFocus();
        }

        private void SetFocus()
        {
            // Queued on the dispatcher so that focus is set after the current event has finished.
            // The box becomes the focused element in its focus scope.
            AssociatedObject.Dispatcher.InvokeAsync(() =>
            {
                var focusScope = FocusManager.GetFocusScope(AssociatedObject);
                FocusManager.SetFocusedElement(focusScope, AssociatedObject);
            });
        }
    }
}
