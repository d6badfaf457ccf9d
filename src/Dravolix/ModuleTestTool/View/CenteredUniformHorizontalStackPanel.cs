using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Dravolix.ModuleTestTool.View
{
    /// <summary>
    /// This is useful for centering sensor content where the number of sensors vary between 1 and 8 horizontally.
    /// </summary>
    public class CenteredUniformHorizontalStackPanel : Panel, IScrollInfo
    {
        /// <summary>
        /// DependencyProperty for <see cref="MinChildWidth" /> property.
        /// </summary>
        public static readonly DependencyProperty MinChildWidthProperty =
            DependencyProperty.Register(
                "MinChildWidth",
                typeof(Double),
                typeof(CenteredUniformHorizontalStackPanel),
                new FrameworkPropertyMetadata(300.0,
                                              FrameworkPropertyMetadataOptions.AffectsMeasure |
                                              FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// DependencyProperty for <see cref="MediumChildWidth" /> property.
        /// </summary>
        public static readonly DependencyProperty MediumChildWidthProperty =
            DependencyProperty.Register(
                "MediumChildWidth",
                typeof(Double),
                typeof(CenteredUniformHorizontalStackPanel),
                new FrameworkPropertyMetadata(380.0,
                                              FrameworkPropertyMetadataOptions.AffectsMeasure |
                                              FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// DependencyProperty for <see cref="MaxChildWidth" /> property.
        /// </summary>
        public static readonly DependencyProperty MaxChildWidthProperty =
            DependencyProperty.Register(
                "MaxChildWidth",
                typeof(Double),
                typeof(CenteredUniformHorizontalStackPanel),
                new FrameworkPropertyMetadata(500.0,
                                              FrameworkPropertyMetadataOptions.AffectsMeasure |
                                              FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// DependencyProperty for <see cref="MinChildHeight" /> property.
        /// </summary>
        public static readonly DependencyProperty MinChildHeightProperty =
            DependencyProperty.Register(
                "MinChildHeight",
                typeof(Double),
                typeof(CenteredUniformHorizontalStackPanel),
                new FrameworkPropertyMetadata(768.0,
                                              FrameworkPropertyMetadataOptions.AffectsMeasure |
                                              FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// DependencyProperty for <see cref="MaxChildHeight" /> property.
        /// </summary>
        public static readonly DependencyProperty MaxChildHeightProperty =
            DependencyProperty.Register(
                "MaxChildHeight",
                typeof(Double),
                typeof(CenteredUniformHorizontalStackPanel),
                new FrameworkPropertyMetadata(1080.0,
                                              FrameworkPropertyMetadataOptions.AffectsMeasure |
                                              FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// Scroll distance, in device-independent units, applied per mouse wheel notch for vertical
        /// wheel scrolling.
        /// </summary>
        private const int MouseWheelStep = 3;

        private Size _viewport = new Size(0.0, 0.0);
        private Size _extent = new Size(0.0, 0.0);
        private Point _offset;
        private ScrollViewer _scrollOwner;
        private bool _isScrolling = false;

        /// <summary>
        /// Transform to scroll content. Use transform instead of margin because it
        /// doesn't affect layout and therefore properly raises scroll viewer events.
        /// </summary>
        private readonly TranslateTransform _transform = new TranslateTransform();

        /// <summary>
        /// Initialises a new instance of CenteredUniformHorizontalStackPanel.
        /// </summary>
        public CenteredUniformHorizontalStackPanel()
        {
            // Scrolling is done by moving this transform, so offsets never trigger a new measure
            // or arrange pass.
            this.RenderTransform = _transform;
        }

        /// <summary>
        /// When Measuring what's the minimum width ecah child should have?
        /// </summary>
        public double MinChildWidth
        {
            get { return (double)GetValue(MinChildWidthProperty); }
            set { SetValue(MinChildWidthProperty, value); }
        }

        /// <summary>
        /// When Measuring what's the medium(in between Min and Max) width ecah child should have?
        /// </summary>
        public double MediumChildWidth
        {
            get { return (double)GetValue(MediumChildWidthProperty); }
            set { SetValue(MediumChildWidthProperty, value); }
        }

        /// <summary>
        /// When Measuring what's the maximum width ecah child should have?
        /// </summary>
        public double MaxChildWidth
        {
            get { return (double)GetValue(MaxChildWidthProperty); }
            set { SetValue(MaxChildWidthProperty, value); }
        }

        /// <summary>
        /// When Measuring what's the minimum height ecah child should have?
        /// </summary>
        public double MinChildHeight
        {
            get { return (double)GetValue(MinChildHeightProperty); }
            set { SetValue(MinChildHeightProperty, value); }
        }

        /// <summary>
        /// When Measuring what's the maximum height ecah child should have?
        /// </summary>
        public double MaxChildHeight
        {
            get { return (double)GetValue(MaxChildHeightProperty); }
            set { SetValue(MaxChildHeightProperty, value); }
        }

        /// <summary>
        /// Allow stack panel to dictate size of contents no matter how big.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            // With no children there is nothing to place, so the panel simply takes all the space
            // it was given.
            if (Children.Count == 0)
                return finalSize;

            var widthSize = GetIdealHorizontalSize(finalSize);
            var maxWidth = widthSize.Width;
            var desiredChildWidth = GetDesiredChildWidth();

            double x = 0;
            // Offsets that centre the row of children in the final size; they go negative when the
            // row is wider or taller than the panel, and the scroll transform then shifts the
            // content back into view.
            var viewableAreaStartPoint = finalSize.Width / 2 - maxWidth / 2;
            var viewableAreaHeight = finalSize.Height / 2 - widthSize.Height / 2;

            foreach (UIElement child in Children)
            {
                // Every child gets the same width slot and the shared clamped height, so the row
                // stays uniform whatever each child measured.
                var arrangeRect = new Rect(viewableAreaStartPoint + x, viewableAreaHeight, desiredChildWidth, widthSize.Height);
                child.Arrange(arrangeRect);

                x += desiredChildWidth;
            }

            // Arrange can run with a different size than measure, so extent and viewport are
            // refreshed here as well.
            UpdateScrollInfo(finalSize, widthSize);
            return finalSize;
        }

        /// <summary>
        /// Custom measure so that it works well with scroll viewer.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            // The ideal size becomes the scroll extent, and the available size becomes the
            // viewport.
            var idealSize = GetIdealHorizontalSize(availableSize);

            UpdateScrollInfo(availableSize, idealSize);
            UpdateScrollOffset();

            // A ScrollViewer with scrolling enabled passes infinite space; returning infinity from
            // measure is not allowed, so the content size is reported instead.
            if (double.IsInfinity(availableSize.Width) || double.IsInfinity(availableSize.Height))
            {
                return idealSize; 
            }

            return availableSize;
        }

        private void UpdateScrollInfo(Size availableSize, Size idealSize)
        {
            // Skipping unchanged values avoids invalidating the scroll owner on every layout pass.
            if (idealSize == _extent && availableSize == _viewport)
                return;

            _extent = idealSize;
            _viewport = availableSize;

            _scrollOwner?.InvalidateScrollInfo();
        }

        /// <summary>
        /// Width steps by child count: 1 or 2 children take MaxChildWidth, 3 or 4 take
        /// MediumChildWidth, 5 or more take MinChildWidth. For example, 4 children at the default
        /// 380 make a 1520 wide row.
        /// </summary>
        private double GetDesiredChildWidth()
        {
            if (Children.Count == 0)
                return 0;

            if (Children.Count <= 2)
                return MaxChildWidth;

            if (Children.Count > 2 && Children.Count < 5)
                return MediumChildWidth;

            return MinChildWidth;
        }

        /// <summary>
        /// Clamps the available height into the range MinChildHeight to MaxChildHeight; an infinite
        /// height gives MaxChildHeight. With the defaults, 600 becomes 768 and 900 stays 900.
        /// </summary>
        private double GetDesiredChildHeight(Size size)
        {
            if (double.IsNaN(size.Height))
                return MaxChildHeight;

            if (size.Height > MaxChildHeight)
                return MaxChildHeight;

            if (size.Height < MinChildHeight)
                return MinChildHeight;

            return size.Height;
        }

        private Size GetIdealHorizontalSize(Size availableSize)
        {
            // This is a little different to a normal stackpanel in that we give infinite width and height to the children
            // which required us to keep track of the biggest child height so that we don't clip and don't need a scroll bar.
            Size resultSize = new Size(0, 0);
            var childMaxWidth = GetDesiredChildWidth();

            // Children are measured with the fixed slot width but the original available height.
            availableSize.Width = childMaxWidth;
            var childHeight = GetDesiredChildHeight(availableSize);

            foreach (UIElement child in Children)
            {
                child.Measure(availableSize);
                
                resultSize.Width += childMaxWidth;
                // These two steps pin the result height to childHeight, whatever height a child
                // reports.
                resultSize.Height = Math.Max(Math.Max(child.RenderSize.Height, resultSize.Height), childHeight);
                resultSize.Height = Math.Min(childHeight, resultSize.Height);
            }
            return resultSize;
        }

        private void UpdateHorizontalScroll()
        {
            // See if we should do any horizontal translation. Note that this is independend from
            // whether we can horizontally scroll, since we handle the case where viewport is bigger
            // than extent by translating so the show up centered.
            if (_viewport.Width >= _extent.Width)
            {
                // Viewport is bigger - center content.
                ScrollInfo.SetHorizontalOffset(0);
            }
            else
            {
                double horizontalOffset = ScrollInfo.HorizontalOffset;

                // We only want to center content in the first layout pass. Otherwise things look
                // weird when you're scrolling horizontally and one of the child elements changes
                // size in a way that would make viewport bigger than extent. Once we've done initial
                // centering, updates to horizontal offset always come from scrollviewer.
                if (horizontalOffset <= 0 || _isScrolling)
                {
                    // Starts from the centred position: extent 2400 and viewport 1600 give an
                    // offset of 400.
                    horizontalOffset = (_extent.Width - _viewport.Width)/2;
                    _isScrolling = true;
                }

                ScrollInfo.SetHorizontalOffset(horizontalOffset);
            }
        }

        private void UpdateVerticalScroll()
        {
            // See if we should do any vertical translation. Note that this is independend from
            // whether we can vertically scroll, since we handle the case where viewport is bigger
            // than extent by translating so the show up centered.
            if (_viewport.Height >= _extent.Height)
            {
                // Viewport is bigger - center content.
                ScrollInfo.SetVerticalOffset(0);
            }
            else
            {
                double verticalOffset = ScrollInfo.VerticalOffset;

                // We only want to center content in the first layout pass. Otherwise things look
                // weird when you're scrolling vertically and one of the child elements changes
                // size in a way that would make viewport bigger than extent. Once we've done initial
                // centering, updates to vertical offset always come from scrollviewer.
                if (verticalOffset <= 0 || _isScrolling)
                {
                    // Starts from the centred position: extent 1000 and viewport 800 give an
                    // offset of 100.
                    verticalOffset = (_extent.Height - _viewport.Height)/2;
                    _isScrolling = true;
                }
                ScrollInfo.SetVerticalOffset(verticalOffset);
            }
        }

        private void UpdateScrollOffset()
        {
            UpdateHorizontalScroll();
            UpdateVerticalScroll();
        }

        /// <summary>
        /// Works on one axis and returns the new start of the view along it.
        /// </summary>
        private static double CalculateNewScrollOffset(double minView, double maxView, double minChild, double maxChild)
        {
            // Child totally visible - do nothing.
            if (minChild > minView && maxChild < maxView)
                return minView;

            // Child currently not visible at all, or is partially visible but scrolled out of view - bring fully into view.
            if (minChild < minView && maxChild < maxView)
                return minChild;

            // Child is partially visible - scroll it into view, its end at the view's end.
            if (minChild > minView && maxChild > maxView)
                return maxChild - (maxView - minView);

            // To aid visibility, if the element is too large to fit, prefer its start.
            if (maxChild - minChild > maxView - minView)
                return minChild;

            // Nothing else is possible, bring the item into view and fit it as best we can.
            return maxChild - (maxView - minView);
        }

        private Rect CalculateViewRectFromChild(UIElement child)
        {
            // Work out where the child is relative to the top left of us. We do not specify our
            // desired size for this conversion since it might put us in a layout loop i.e. make it
            // bigger when it isn't needed.
            var childRect = new Rect(0, 0, child.DesiredSize.Width, child.DesiredSize.Height);
            // The child's bounds are mapped into this panel's coordinates, so the render transform
            // is included.
            childRect = child.TransformToAncestor(this).TransformBounds(childRect);
            var viewInfo = new Rect(ScrollInfo.HorizontalOffset, ScrollInfo.VerticalOffset, ScrollInfo.ViewportWidth, ScrollInfo.ViewportHeight);

			childRect.X += viewInfo.X;
            childRect.Y += viewInfo.Y;

            // If the child is too big for the view then prefer its top-left over the bottom-right
            // to aid visibility.
            viewInfo.X = CalculateNewScrollOffset(viewInfo.Left, viewInfo.Right, childRect.Left, childRect.Right);
            viewInfo.Y = CalculateNewScrollOffset(viewInfo.Top, viewInfo.Bottom, childRect.Top, childRect.Bottom);

            // Update the viewport.
            ScrollInfo.SetHorizontalOffset(viewInfo.X);
            ScrollInfo.SetVerticalOffset(viewInfo.Y);

            // We're basing our final result on constant child size, while the parent might have been resized smaller than that.
            childRect.Intersect(viewInfo);

            childRect.X -= viewInfo.X;
            childRect.Y -= viewInfo.Y;
            return childRect;
        }

        private UIElement GetChildFromDescendantVisual(DependencyObject descendantCandidate)
        {
            if (descendantCandidate == null || descendantCandidate == this || !IsAncestorOf(descendantCandidate))
                return null;

            return Children.OfType<UIElement>().FirstOrDefault(childElement => childElement.IsAncestorOf(descendantCandidate));
        }
        #region IScrollInfo
        /// <summary>
        /// Gives the class a way to call its own explicit interface members.
        /// </summary>
        private IScrollInfo ScrollInfo => this;
        /// <summary>
        /// Each user scroll action clears _isScrolling before it moves the offset.
        /// </summary>
        void IScrollInfo.LineUp()
        {
            _isScrolling = false;
            ScrollInfo.SetVerticalOffset(ScrollInfo.VerticalOffset - 1);
        }

        void IScrollInfo.LineDown()
        {
            _isScrolling = false;
            ScrollInfo.SetVerticalOffset(ScrollInfo.VerticalOffset + 1);
        }

        void IScrollInfo.LineLeft()
        {
            _isScrolling = false;
            ScrollInfo.SetHorizontalOffset(ScrollInfo.HorizontalOffset - 1);
        }

        void IScrollInfo.LineRight()
        {
            _isScrolling = false;
            ScrollInfo.SetHorizontalOffset(ScrollInfo.HorizontalOffset + 1);
        }

        void IScrollInfo.PageUp()
        {
            _isScrolling = false;
            ScrollInfo.SetVerticalOffset(ScrollInfo.VerticalOffset - _viewport.Height);
        }

        void IScrollInfo.PageDown()
        {
            _isScrolling = false;
            ScrollInfo.SetVerticalOffset(ScrollInfo.VerticalOffset + _viewport.Height);
        }

        void IScrollInfo.PageLeft()
        {
            _isScrolling = false;
            ScrollInfo.SetHorizontalOffset(ScrollInfo.HorizontalOffset - _viewport.Width);
        }

        void IScrollInfo.PageRight()
        {
            _isScrolling = false;
            ScrollInfo.SetHorizontalOffset(ScrollInfo.HorizontalOffset + _viewport.Width);
        }

        void IScrollInfo.MouseWheelUp()
        {
            _isScrolling = false;
            ScrollInfo.SetVerticalOffset(ScrollInfo.VerticalOffset - MouseWheelStep);
        }

        void IScrollInfo.MouseWheelDown()
        {
            _isScrolling = false;
            ScrollInfo.SetVerticalOffset(ScrollInfo.VerticalOffset + MouseWheelStep);
        }

        void IScrollInfo.MouseWheelLeft()
        {
            _isScrolling = false;
        }

        void IScrollInfo.MouseWheelRight()
        {
            _isScrolling = false;
        }

        void IScrollInfo.SetHorizontalOffset(double offset)
        {
            // If we can't scroll (because the extent is smaller than viewport, which
            // happens when are given infinite space) then simply set the offset to 0
            if (offset < 0 || _viewport.Width >= _extent.Width)
            {
                offset = 0;
            }
            // If we do have scrollroom, ensure that it does not allow the user to scroll
            // to the point that there'll be empty space.
            else
            {
                // Limits the offset so the right edge of the content never moves inside the
                // viewport.
                if (offset + _viewport.Width > _extent.Width)
                {
                    offset = _extent.Width - _viewport.Width;
                }
            }

            var transformAmount = 0.0;
            if (_viewport.Width < _extent.Width)
            {
                // The transform adds half of the overflow, so offset 0 shows the row centred. With
                // extent 2400 and viewport 1600, the base shift is 400 and offset 400 gives a
                // transform of 0.
                transformAmount = (_extent.Width - _viewport.Width) / 2;
            }
            _offset.X = offset;

            _scrollOwner?.InvalidateScrollInfo();

            _transform.X = transformAmount - offset;
        }

        void IScrollInfo.SetVerticalOffset(double offset)
        {
            // If we can't scroll (because the extent is smaller than viewport, which
            // happens when are given infinite space) then simply set the offset to 0
            if (offset < 0 || _viewport.Height >= _extent.Height)
            {
                offset = 0;
            }
            // If we do have scrollroom, ensure that it does not allow the user to scroll
            // to the point that there'll be empty space.
            else
            {
                // Limits the offset so the bottom edge of the content never moves inside the
                // viewport.
                if (offset + _viewport.Height >= _extent.Height)
                {
                    offset = _extent.Height - _viewport.Height;
                }
            }

            var transformAmount = 0.0;
            if (_viewport.Height < _extent.Height)
            {
                // The transform adds half of the vertical overflow, matching the horizontal
                // handling so offset 0 is centred.
                transformAmount = (_extent.Height - _viewport.Height) / 2;
            }
            _offset.Y = offset;

            _scrollOwner?.InvalidateScrollInfo();

            _transform.Y = transformAmount - offset;

            _scrollOwner?.InvalidateScrollInfo();
        }

        Rect IScrollInfo.MakeVisible(Visual visual, Rect rectangle)
        {
            // Always returns Rect.Empty and changes no offset.
            return Rect.Empty;
        }
        bool IScrollInfo.CanVerticallyScroll { get; set; }

        bool IScrollInfo.CanHorizontallyScroll { get; set; }

        double IScrollInfo.ExtentWidth => _extent.Width;

        double IScrollInfo.ExtentHeight => _extent.Height;

        double IScrollInfo.ViewportWidth => _viewport.Width;

        double IScrollInfo.ViewportHeight => _viewport.Height;

        double IScrollInfo.HorizontalOffset => _offset.X;

        double IScrollInfo.VerticalOffset => _offset.Y;

        ScrollViewer IScrollInfo.ScrollOwner
        {
            get { return _scrollOwner; }
            set { _scrollOwner = value; }
        }
        #endregion
    }
}
