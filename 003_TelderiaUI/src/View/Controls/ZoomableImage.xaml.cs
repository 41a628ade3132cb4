/*
 * Pinch-zoom and pan control for a single bitmap shown on a canvas. Setting Source, or the image
 * finishing opening, runs Init, which fits the whole image in the control. A manipulation start
 * snapshots the scale and position. Each delta then rescales from that snapshot, clamped between
 * the fit scale and 1, and pans within bounds. Completion starts an animated fling that
 * AnimBrd_OnCompleted settles back into bounds. Every path funnels through CoerceScale, then
 * ResizeImage, then MoveTo, and all of them share _scale, _coercedScale and _currentPos.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Telderia.UI.View.Controls
{
    public partial class ZoomableImage
    {
        /// <summary>
        /// When the value changes through SetValue or a binding, SourceChanged routes it back
        /// through the CLR setter, so the image wiring below runs either way.
        /// </summary>
        public static DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(BitmapImage), typeof(ZoomableImage),
                                                    new PropertyMetadata(null, SourceChanged));
        /// <summary>
        /// A scale of 1 shows one bitmap pixel per layout unit, so the image is never enlarged past
        /// its pixel size.
        /// </summary>
        private const double MaxScale = 1;
        /// <summary>
        /// Fit-to-control scale, recomputed only when CoerceScale is called with true.
        /// </summary>
        private double _minScale;
        /// <summary>
        /// _scale clamped into the range from _minScale to MaxScale; this is the value actually
        /// applied to the transform and used for bounds.
        /// </summary>
        private double _coercedScale;
        /// <summary>
        /// Scale and position captured at manipulation start; pinch factors and zoom anchoring are
        /// measured from them.
        /// </summary>
        private double _originalScale;
        private double _scale = 1;
        private bool _pinching;
        private Point _originalPos;
        private Point _currentPos;
        private bool _handled;
        private BitmapImage _bitmap;

        public BitmapImage Source
        {
            get { return (BitmapImage) GetValue(SourceProperty); }
            set
            {
                SetValue(SourceProperty, value);
                if (value != null)
                    value.ImageOpened += MainImage_OnImageOpened;
                _bitmap = value;
                MainImage.Source = value;
                // A PixelWidth of 0 means the bitmap is not decoded yet, so Init waits for
                // ImageOpened instead.
                if (value != null && value.PixelWidth > 0)
                {
                    Init();
                }
            }
        }

        private static void SourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ZoomableImage)d).Source = (BitmapImage) e.NewValue;
        }
        
        public ZoomableImage()
        {
            InitializeComponent();
        }

        private void LayoutRoot_OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (!e.CumulativeManipulation.Scale.X.Equals(0) && !e.CumulativeManipulation.Scale.Y.Equals(0)) 
            {
                
                _handled = true;

                if (!_pinching)
                {
                    _pinching = true;
                }

                // The cumulative scale vector's length is divided by sqrt(2) so that an unchanged
                // gesture gives factor 1. For example, X=Y=2 gives sqrt(8)/sqrt(2)=2, doubling the
                // base scale.
                _scale = _originalScale * Math.Sqrt(e.CumulativeManipulation.Scale.X * e.CumulativeManipulation.Scale.X + e.CumulativeManipulation.Scale.Y * e.CumulativeManipulation.Scale.Y) / Math.Sqrt(2);
                CoerceScale(false);
                ResizeImage(false);
            }
            else if (_pinching) 
            {
                // When the fingers stop pinching mid-gesture, the clamped scale becomes the new
                // base.
                _pinching = false;
                _scale = _originalScale = _coercedScale;
            }

            // A drag counts when either axis moved, so a purely horizontal or vertical delta pans too.
            if (!e.DeltaManipulation.Translation.X.Equals(0) || !e.DeltaManipulation.Translation.Y.Equals(0))
            {
                // Move returns false when the horizontal position was clamped or centred. The OR
                // keeps an earlier true, so a drag against the left or right edge alone leaves the
                // event unhandled for outer controls.
                _handled = _handled | Move(e.DeltaManipulation.Translation.X * _coercedScale, e.DeltaManipulation.Translation.Y * _coercedScale);
            }

            e.Handled = _handled;
        }

        private void MainImage_OnImageOpened(object sender, RoutedEventArgs e)
        {
            Init();
        }

        private void Init()
        {
            _bitmap = (BitmapImage) MainImage.Source;
            // A scale of 0 coerces up to _minScale, so the image opens fitted. For example, a
            // 480x800 control and a 960x800 bitmap give ratios 0.5 and 1, so the scale is 0.5 and
            // the 480x400 image is centred at y=200.
            _scale = 0;
            CoerceScale(true);
            _scale = _coercedScale;
            ResizeImage(true);
        }

        private void LayoutRoot_OnManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            bool isPlaying = AnimBrd.GetCurrentState() == System.Windows.Media.Animation.ClockState.Active;
            // An animated MoveTo does not update _currentPos, so the paused animation's canvas
            // position is read back before it becomes the drag base.
            if (isPlaying)
            {
                AnimBrd.Pause();
                _currentPos.X = CurrentPosX;
                _currentPos.Y = CurrentPosY;
            }

            _handled = false;
            _pinching = false;
            _originalScale = _scale;

            _originalPos = _currentPos;
        }

        private void LayoutRoot_OnManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            _pinching = false;
            _scale = _coercedScale;

            if (!_pinching)
            {
                if (e.FinalVelocities.LinearVelocity.X != 0 || e.FinalVelocities.LinearVelocity.Y != 0)
                {
                    // The fling target is velocity/5, so 1000 units/s to the right aims 200
                    // further right. MoveTo clamps it before animating.
                    MoveTo(_currentPos.X + e.FinalVelocities.LinearVelocity.X/5,
                           _currentPos.Y + e.FinalVelocities.LinearVelocity.Y/5, true);
                }
            }

            e.Handled = _handled;
        }

        private void LayoutRoot_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A new control size changes the fit scale, which can in turn change the clamped
            // scale.
            CoerceScale(true);
            ResizeImage(false);
        }

        private void ResizeImage(bool center)
        {
            if (_coercedScale != 0 && _bitmap != null)
            {
                xform.ScaleX = xform.ScaleY = _coercedScale;

                if (_originalScale > 0)
                {
                    // This simplifies to pos*k + W*(1-k)/2 with k = coerced/original, which keeps
                    // the image point under the control's centre fixed. For example, W=480,
                    // pos=-240 and scale 0.5 to 1 gives -720, and centre point 960 stays 960.
                    double xd = ActualWidth + (_originalPos.X*_coercedScale/_originalScale) - ActualWidth*(_coercedScale + _originalScale)/(2*_originalScale);
                    double yd = ActualHeight + (_originalPos.Y * _coercedScale / _originalScale) - ActualHeight * (_coercedScale + _originalScale) / (2 * _originalScale);
                    MoveTo(xd, yd, false);
                }
                else
                {
                    // No manipulation has set a base scale yet, so the target is the origin, which
                    // MoveTo then clamps or centres.
                    MoveTo(0, 0, false);
                }
            }
        }

        private void CoerceScale(bool recompute)
        {
            if (recompute && _bitmap != null)
            {
                double xRatio = ActualWidth / _bitmap.PixelWidth;
                double yRatio = ActualHeight / _bitmap.PixelHeight;
                // If the control is not laid out yet, its zero size makes this 0.
                _minScale = Math.Min(xRatio, yRatio);
            }

            // Given _minScale 0.5, a _scale of 2 becomes 1 and 0.2 becomes 0.5. If the image is
            // smaller than the control, the result is capped at 1 even though _minScale exceeds
            // it.
            _coercedScale = Math.Min(MaxScale, Math.Max(_scale, _minScale));
        }

        private bool Move(double dx, double dy)
        {
            double newX = _currentPos.X + dx;
            double newY = _currentPos.Y + dy;

            return MoveTo(newX, newY);
        }

        private bool MoveTo(double x, double y, bool animated = false) 
        {
            bool result = true;

            // When the scaled image is wider than the control, x must stay between ActualWidth
            // minus the scaled width and 0. For example, 960 wide in 480 gives a range of -480 to
            // 0, so no gap shows.
            if (_bitmap.PixelWidth * _coercedScale > ActualWidth)
            {
                // clip to bounds
                if (x > 0)
                {
                    x = 0;
                    result = false;
                }
                if (x < ActualWidth - (_bitmap.PixelWidth * _coercedScale))
                {
                    x = ActualWidth - (_bitmap.PixelWidth * _coercedScale);
                    result = false;
                }
            }
            else
            {
                // center
                x = (ActualWidth - (_bitmap.PixelWidth * _coercedScale)) / 2;
                result = false;
            }

            if (_bitmap.PixelHeight * _coercedScale > ActualHeight)
            {
                // clip to bounds
                if (y > 0)
                {
                    y = 0;
                }
                if (y < ActualHeight - (_bitmap.PixelHeight * _coercedScale))
                {
                    y = ActualHeight - (_bitmap.PixelHeight * _coercedScale);
                }
            }
            else 
            {
                // center
                y = (ActualHeight - (_bitmap.PixelHeight * _coercedScale)) / 2;
            }

            // Only the animation targets are set here; _currentPos is refreshed later from the
            // canvas.
            if (animated)
            {
                XAnim.To = x;
                YAnim.To = y;
                AnimBrd.Begin();
            }
            else
            {
                _currentPos.X = x;
                _currentPos.Y = y;
                MainImage.SetValue(Canvas.LeftProperty, x);
                MainImage.SetValue(Canvas.TopProperty, y);
            }
            
            return result;
        }

        /// <summary>
        /// These read the Canvas positions that the storyboard animates.
        /// </summary>
        private double CurrentPosX
        {
            get { return (double)MainImage.GetValue(Canvas.LeftProperty); }
        }
        private double CurrentPosY
        {
            get { return (double)MainImage.GetValue(Canvas.TopProperty); }
        }

        private void AnimBrd_OnCompleted(object sender, EventArgs e)
        {
            _currentPos.X = CurrentPosX;
            _currentPos.Y = CurrentPosY;
            // Re-applying the final position clamps it against the current scale and size and
            // stores it without animation.
            MoveTo(_currentPos.X, _currentPos.Y);
        }

        private void LayoutRoot_OnDoubleTap(object sender, GestureEventArgs e)
        {
            // Double tap toggles between fit and full size: if zoomed in past the fit scale it
            // returns to fit, otherwise it goes to scale 1.
            _scale = _scale > _minScale ? _minScale : 1;
            CoerceScale(false);
            ResizeImage(false);
        }

        public void ZoomIn()
        {
            // Zoom anchoring reuses the _originalPos and _originalScale from the most recent
            // manipulation start.
            _scale = MaxScale;
            CoerceScale(false);
            ResizeImage(false);
        }

        public void ZoomOut()
        {
            _scale = _minScale;
            CoerceScale(false);
            ResizeImage(false);
        }
    }
}
