using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TestsModule.Data;
using TestsModule.Enums;

namespace Dravolix.ModuleTestTool.View.AttachedProperties
{

    /// <summary>
    /// List of per-type formats, so it can be filled as a collection in XAML.
    /// </summary>
    public class MessageSettings : Collection<MessageSetting>
    {
    }

    public class MessageSetting
    {
        public TypeOfMessage TypeOfMessage { get; set; }
        public Color Color { get; set; }
        public FontWeight FontWeight { get; set; }
    }

    public class RichTextBoxMessagesProperties : DependencyObject
    {
        /// <summary>
        /// Maps each bound message collection to its box, because CollectionChanged gives only the
        /// collection as sender. One collection can therefore feed only one box; binding it to a
        /// second box moves it there.
        /// </summary>
        private static readonly Dictionary<ObservableCollection<TextMessage>, RichTextBox> LookupTable = new();
        /// <summary>
        /// The default MessageSettings instance is shared by every box that does not set its own.
        /// </summary>
        public static readonly DependencyProperty MessageSettingsProperty =
            DependencyProperty.RegisterAttached("MessageSettings",
                typeof(MessageSettings), typeof(RichTextBoxMessagesProperties), new PropertyMetadata(new MessageSettings()));

        public static readonly DependencyProperty MessagesProperty =
            DependencyProperty.RegisterAttached("Messages",
                typeof(ObservableCollection<TextMessage>),
                typeof(RichTextBoxMessagesProperties),
                new FrameworkPropertyMetadata(OnMessagesPropertyChanged));

        public static ObservableCollection<TextMessage> GetMessages(DependencyObject obj)
        {
            return (ObservableCollection<TextMessage>) obj.GetValue(MessagesProperty);
        }

        public static void SetMessages(DependencyObject obj, ObservableCollection<TextMessage> value)
        {
            obj.SetValue(MessagesProperty, value);
        }

        public static MessageSettings GetMessageSettings(DependencyObject obj)
        {
            return (MessageSettings)obj.GetValue(MessageSettingsProperty);
        }

        public static void SetMessageSettings(DependencyObject obj, MessageSettings value)
        {
            obj.SetValue(MessageSettingsProperty, value);
        }

        /// <summary>
        /// Renders the whole bound collection once, then appends each later addition as it arrives.
        /// </summary>
        private static void OnMessagesPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs propertyChangedEventArgs)
        {
            var richTextBox = (RichTextBox) dependencyObject;
            var value = GetMessages(richTextBox);
            var oldValue = propertyChangedEventArgs.OldValue as ObservableCollection<TextMessage>;

            // Unhooks the old collection when the property is cleared or replaced, unless it has
            // since moved to another box.
            if (oldValue != null && LookupTable.TryGetValue(oldValue, out var oldBox) && oldBox == richTextBox)
            {
                oldValue.CollectionChanged -= OnCollectionChanged;
                LookupTable.Remove(oldValue);
            }

            if (value == null)
                return;

            value.CollectionChanged -= OnCollectionChanged;
            LookupTable[value] = richTextBox;
            value.CollectionChanged += OnCollectionChanged;

            if (richTextBox.Document == null)
            {
                richTextBox.Document = new FlowDocument();
            }

            // Existing messages are appended to whatever the document already holds; it is not
            // cleared first.
            AddWithSyntaxFormatting(richTextBox, value);
        }

        private static void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
             // Ignores collections that have since been unbound.
             if (!LookupTable.ContainsKey((ObservableCollection<TextMessage>)sender))
                return;

            // The sender will be the observable collection
            var richTextBox = LookupTable[(ObservableCollection<TextMessage>) sender];

            // On a reset the list will be empty and must be cleared
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                richTextBox.Document?.Blocks.Clear();
            }

            // A Reset carries no new items, so after it only the clearing takes effect; removals
            // and moves also add nothing.
            AddWithSyntaxFormatting(richTextBox, e.NewItems?.OfType<TextMessage>().ToList());
        }

        private static void AddWithSyntaxFormatting(RichTextBox richTextBox, ICollection<TextMessage>? messages)
        {
            var document = richTextBox.Document;
            if(document == null)
                return;

            if (messages == null || messages.Count == 0)
            {
                return;
            }

            try
            {
                foreach (var textMessage in messages)
                {
                    // Each message becomes its own line in the document.
                    var text = textMessage.Content + "\n";
                    AppendText(richTextBox, text, GetMessageSettingForType(richTextBox, textMessage.TypeOfMessage));
                }
                // Scroll to last modification (that implies user always sees last message in RichTextBox)
                richTextBox.ScrollToEnd();
            }
            catch (System.InvalidOperationException)
            {
                // This can produce: "Changes to this element and its descendant elements are not allowed during this event. Consider deferring your changes to a later event which they do allow changes to take place within."
                // I was not able to fix it by checking if the property is changed on the main thread using the Dispatcher
            }
        }

        /// <summary>
        /// Picks the format for the first setting with a matching message type; unmatched types
        /// show black, normal weight.
        /// </summary>
        private static MessageSetting GetMessageSettingForType(DependencyObject richTextBox, TypeOfMessage typeOfMessage)
        {
            var settings = GetMessageSettings(richTextBox);
            var messageSetting = settings?.FirstOrDefault(messageSetting => messageSetting.TypeOfMessage == typeOfMessage);
            if (messageSetting == null)
            {
                messageSetting = new MessageSetting();
                messageSetting.Color = Colors.Black;
                messageSetting.FontWeight = FontWeights.Normal;
            }

            return messageSetting;
        }

        // Based on: http://stackoverflow.com/questions/12312520/appending-text-with-different-colors-to-the-richtextbox
        private static void AppendText(RichTextBox box, string text, MessageSetting messageSetting)
        {
            // Empty range at the document end, so setting Text appends and the formatting below
            // touches only the new text.
            var textRange = new TextRange(box.Document.ContentEnd, box.Document.ContentEnd)
            {
                Text = text
            };

            try
            {
                textRange.ApplyPropertyValue(TextElement.ForegroundProperty,
                    new SolidColorBrush(messageSetting.Color));
                textRange.ApplyPropertyValue(TextElement.FontWeightProperty, messageSetting.FontWeight);
            }
            catch (System.FormatException)
            {
                // Text has probably invalid letters
            }
        }
    }
}
