/*
 * A ListBox behavior that scrolls the newly selected item into view on each selection change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace Dravolix.ModuleTestTool.View.Behaviors
{
    public class ListBoxScrollToSelectedItemBehavior : Behavior<ListBox>
    {
        protected override void OnAttached()
        {
            AssociatedObject.SelectionChanged += OnSelectionChanged;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.SelectionChanged -= OnSelectionChanged;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A change that only deselects items adds nothing, so the view stays where it is.
            if (e.AddedItems == null || e.AddedItems.Count == 0)
                return;

            // With several items added at once, only the first one is scrolled to.
            AssociatedObject.ScrollIntoView(e.AddedItems[0]);
        }
    }
}
