/*
 * Shows a watermark over a TextBox while the box holds no text. Setting the attached value
 * subscribes the box to its load, text and keyboard-focus events. Each of these events runs
 * UpdateWaterMark, which adds a WatermarkAdorner to the box's adorner layer or removes any that
 * are there. The watermark can only appear once the box is in a visual tree, because only then
 * does it have an adorner layer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Dravolix.ModuleTestTool.View.AttachedProperties
{
    public class TextboxWatermark : DependencyObject
    {
        /// <summary>
        /// Typed as object, so the watermark can be any content that a ContentPresenter can show,
        /// such as a string or an element.
        /// </summary>
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.RegisterAttached("Watermark",
                typeof(object), typeof(TextboxWatermark),
                new FrameworkPropertyMetadata(null, OnWatermarkChanged));

        public static object GetWatermark(DependencyObject dependencyObject)
        {
            return dependencyObject.GetValue(WatermarkProperty);
        }

        public static void SetWatermark(DependencyObject dependencyObject, object value)
        {
            dependencyObject.SetValue(WatermarkProperty, value);
        }

        private static void OnWatermarkChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            // Only TextBoxes are wired up, and any other target is ignored silently.
            if (dependencyObject is not TextBox textBox)
                return;

            // Handlers are removed before they are added, so a box never holds more than one
            // subscription each however often the value changes.
            textBox.GotKeyboardFocus -= OnFocusChanged;
            textBox.LostKeyboardFocus -= OnFocusChanged;
            textBox.Loaded -= OnLoaded;
            textBox.TextChanged -= OnTextChanged;
            textBox.GotKeyboardFocus += OnFocusChanged;
            textBox.LostKeyboardFocus += OnFocusChanged;
            textBox.Loaded += OnLoaded;
            textBox.TextChanged += OnTextChanged;

            // A box that is not loaded yet gets its first watermark from OnLoaded instead, since
            // it has no adorner layer before then.
            if (textBox.IsLoaded)
            {
                UpdateWaterMark(textBox);
            }
        }

        private static void OnLoaded(object? sender, RoutedEventArgs e)
        {
            UpdateWaterMark(sender);
        }

        private static bool ShouldShowWatermark(TextBox? textBox)
        {
            if (textBox == null)
                return false;

            // Only a box with no characters at all shows the watermark, so text of a single space
            // hides it.
            return textBox.Text == string.Empty;
        }

        private static void ShowWatermark(UIElement? uiElement)
        {
            if(uiElement == null)
                return;

            // Any watermark already shown is removed first, so a box shows one at a time.
            RemoveWatermark(uiElement);
            var layer = AdornerLayer.GetAdornerLayer(uiElement);
            // No adorner layer exists before the box is in a visual tree; nothing is shown then.
            layer?.Add(new WatermarkAdorner(uiElement, GetWatermark(uiElement)));
        }

        private static void RemoveWatermark(UIElement? control)
        {
            if(control == null)
                return;

            var layer = AdornerLayer.GetAdornerLayer(control);
            // GetAdorners returns null when the element has no adorners, which ends the call at
            // the check below.
            var adorners = layer?.GetAdorners(control);
                
            if (adorners == null)
            {
                return;
            }

            foreach (var adorner in adorners)
            {
                if (adorner is not WatermarkAdorner)
                {
                    continue;
                }
                adorner.Visibility = Visibility.Hidden;
                // The null-forgiving operator holds here because adorners can only be non-null
                // when layer was found.
                layer!.Remove(adorner);
            }
        }

        private static void OnTextChanged(object? sender, TextChangedEventArgs e)
        {
            UpdateWaterMark(sender);
        }

        /// <summary>
        /// Focus changes run the same empty-text check as other events, so gaining or losing focus
        /// on its own does not change whether the watermark shows.
        /// </summary>
        private static void OnFocusChanged(object? sender, KeyboardFocusChangedEventArgs e)
        {
            UpdateWaterMark(sender);
        }

        /// <summary>
        /// A sender that is not a TextBox becomes null, so ShouldShowWatermark returns false and
        /// RemoveWatermark returns at once.
        /// </summary>
        private static void UpdateWaterMark(object? target)
        {
            var textBox = target as TextBox;
            if (ShouldShowWatermark(textBox))
            {
                ShowWatermark(textBox);
            }
            else
            {
                RemoveWatermark(textBox);
            }
        }
    }
}
