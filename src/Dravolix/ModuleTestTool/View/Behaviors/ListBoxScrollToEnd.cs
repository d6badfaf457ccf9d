/*
 * A ListBox behavior that scrolls to each newly added item and selects it. It listens to the Items
 * collection from the moment it is attached until it is detached.
 */
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace Dravolix.ModuleTestTool.View.Behaviors
{
    internal class ListBoxScrollToEnd : Behavior<ListBox>
    {
        protected override void OnAttached()
        {
            INotifyCollectionChanged collection = AssociatedObject.Items;
            collection.CollectionChanged += OnCollectionChanged;
        }

        protected override void OnDetaching()
        {
            INotifyCollectionChanged collection = AssociatedObject.Items;
            collection.CollectionChanged -= OnCollectionChanged;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            // Only the first new item is used. Removals and resets have no NewItems, so they do
            // nothing here, and a null item is skipped the same way.
            var item = notifyCollectionChangedEventArgs.NewItems?[0];
            if (item == null)
                return;

            AssociatedObject.ScrollIntoView(item);
            // Selecting the item also moves the ListBox selection to it each time an item is
            // added.
            AssociatedObject.SelectedItem = item;
        }
    }
}
