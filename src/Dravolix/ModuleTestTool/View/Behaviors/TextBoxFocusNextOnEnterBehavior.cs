/*
 * A TextBox behavior that turns Enter into a move to the next focusable element, as Tab would do.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace Dravolix.ModuleTestTool.View.Behaviors
{
    public class TextBoxFocusNextOnEnterBehavior : Behavior<TextBox>
    {
        protected override void OnAttached()
        {
            AssociatedObject.KeyDown += OnKeyDown;
            base.OnAttached();
        }

        protected override void OnDetaching()
        {
            AssociatedObject.KeyDown -= OnKeyDown;
            base.OnDetaching();
        }


        /// <summary>
        /// The method can be static because it works on sender, the box that raised the event, and
        /// not on AssociatedObject.
        /// </summary>
        private static void OnKeyDown(object sender, KeyEventArgs keyEventArgs)
        {
            // Key.Enter and Key.Return have the same value, so this one check covers both names.
            if(keyEventArgs.Key != Key.Enter)
                return;

            // The event is marked handled before the sender is checked, so Enter is swallowed even
            // when focus does not move.
            keyEventArgs.Handled = true;

            if (sender is UIElement element)
            {
                // Next follows the tab order from the element that raised the event.
                element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

    }
}
