/*
 * Draws watermark content at half opacity over a control, inset by the control's left and top
 * margin plus padding. It hosts a single ContentPresenter as its only visual child and sizes it to
 * the control's rendered size. It ignores hit testing, and its visibility is bound to the
 * control's IsVisible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Dravolix.ModuleTestTool.View.AttachedProperties
{
    public class WatermarkAdorner : Adorner
    {
        private readonly ContentPresenter _contentPresenter;

        public WatermarkAdorner(UIElement adornedElement, object watermark) : base(adornedElement)
        {
            // Without this, clicks on the watermark would not reach the text box underneath.
            IsHitTestVisible = false;
            _contentPresenter = new ContentPresenter
            {
                Content = watermark,
                Opacity = 0.5,
                Margin = new Thickness(Control.Margin.Left + Control.Padding.Left, Control.Margin.Top + Control.Padding.Top, 0, 0)
            };

            // The binding hides the watermark whenever the adorned element is not visible, by
            // converting false to Collapsed.
            var binding = new Binding("IsVisible")
            {
                Source = adornedElement,
                Converter = new BooleanToVisibilityConverter()
            };
            SetBinding(VisibilityProperty, binding);
        }

        protected override int VisualChildrenCount => 1;

        /// <summary>
        /// The index is not checked, since the presenter is the only child.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return _contentPresenter;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // The constraint passed in is ignored, and both the measure and the result use the
            // control's rendered size.
            _contentPresenter.Measure(Control.RenderSize);
            return Control.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _contentPresenter.Arrange(new Rect(finalSize));
            return finalSize;
        }

        /// <summary>
        /// The cast throws InvalidCastException if the adorned element is not a Control.
        /// </summary>
        private Control Control => (Control)AdornedElement;
    }
}
