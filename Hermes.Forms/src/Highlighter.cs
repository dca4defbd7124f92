/*
 * Draws a pulsing oval over a target view inside an AbsoluteLayout. Start records the target,
 * diameter and optional scroll view, then places the oval through UpdateHighlighterBounds. After a
 * wait, it starts a repeating animation on the container, and scrolling of that scroll view
 * re-runs the bounds update. Stop is called directly or after the highlighted icon button is
 * clicked; it unhooks the scroll handler, removes the oval and aborts the animation. One oval view
 * is reused, so a new Start moves the existing highlight to the new target.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

using ValtaNor.Core;
using ValtaNor.Xamarin.Forms;

namespace Hermes.Forms
{
    public class Highlighter
    {
        private static readonly string Tag = Log.CreateLogTag(typeof(Highlighter));

        private AbsoluteLayout AbsoluteContainer;

        private View HighlightTarget;

        private int HighlightDiameter;

        private ScrollView HighlightScrollView;

        private ShapeView highlightView;

        /// <summary>
        /// Created on first use and then kept; removing it from the container does not discard it,
        /// so a later Start re-adds this same instance.
        /// </summary>
        private ShapeView HighlightView
        {
            get
            {
                if (highlightView == null)
                {
                    highlightView = new ShapeView
                    {
                        ShapeType = ShapeType.Oval,
                        StrokeWidth = 4.0f,
                        InputTransparent = true
                    };
                }

                return highlightView;
            }
        }

        private const string HighlightAnimationTag = "HighlightAnimationTag";

        private const int HighlightAnimationCycleDuration = 1500;

        private const int HighlightDelayMillis = 500;

        public Highlighter(AbsoluteLayout absoluteContainer)
        {
            AbsoluteContainer = absoluteContainer;
        }

        public async Task Start(View target, int highlightDiameter, ScrollView scrollView = null)
        {
            // For a preview bubble, the oval is centred on its description label rather than on
            // the whole bubble.
            if (target is ArticlePreviewBubble previewBubble)
            {
                target = previewBubble.GetDescriptionLabel();
            }
            else if (target is TelralorIconButton iconButton)
            {
                // OnHighlightedButtonClicked unsubscribes itself, so a click ends the highlight
                // and leaves no handler behind.
                iconButton.ClickedCustom += OnHighlightedButtonClicked;
            }

            // A scroll view of an earlier Start stops moving the oval.
            if (HighlightScrollView != null)
            {
                HighlightScrollView.Scrolled -= OnHighlightScrollViewScrolled;
            }

            HighlightTarget = target;
            HighlightDiameter = highlightDiameter;
            HighlightScrollView = scrollView;

            if (HighlightScrollView != null)
            {
                HighlightScrollView.Scrolled += OnHighlightScrollViewScrolled;
            }

            HighlightView.Color = Color.Transparent;
            HighlightView.StrokeColor = Color.Transparent;

            // The first call adds the oval to the container, and the Contains check after the
            // delay relies on that to tell whether Stop ran meanwhile.
            UpdateHighlighterBounds();

            // Waits before animating, presumably so layout can settle first. A Stop during the
            // wait has removed the oval, and no animation starts.
            await Task.Delay(HighlightDelayMillis);
            if (!AbsoluteContainer.Children.Contains(HighlightView))
            {
                return;
            }

            // Each cycle passes the eased value d to the callback. At d = 0.5, fill alpha is
            // scaled by 0.25 and stroke alpha by 0.1, and stroke width becomes a quarter of the
            // oval's width. Frames where d reaches 1.0 are skipped. The repeat callback always
            // returns true, so the cycle restarts until Stop aborts the tag.
            AbsoluteContainer.Animate(HighlightAnimationTag, d =>
            {
                if (d < 1.0)
                {
                    HighlightView.Color = TelralorColors.ControlTint.MultiplyAlpha(d * 0.5);
                    HighlightView.StrokeColor = TelralorColors.ControlTint.MultiplyAlpha(d * 0.2);
                    HighlightView.StrokeWidth = (float)(d * HighlightView.Width / 2);
                }
            }, repeat: () => true, rate: 16, length: HighlightAnimationCycleDuration, easing: FormsUtils.CubicInOutOutIn);
        }

        /// <summary>
        /// Maps the target into container coordinates and centres a square of side
        /// HighlightDiameter on it. When that square is not fully inside the scroll view's box, it
        /// collapses the oval to an empty rectangle instead of clipping it.
        /// </summary>
        private void UpdateHighlighterBounds()
        {
            var location = AbsoluteContainer.GetLocationInAncestor(HighlightTarget);

            if (HighlightScrollView != null)
            {
                location = location.Offset(-HighlightScrollView.ScrollX, -HighlightScrollView.ScrollY);
            }

            // Example: a 40 by 40 target with diameter 60 shifts by -10 on each axis, so the oval
            // overhangs the target by 10 on every side.
            var diameterOffseted = location.Offset(
                (HighlightTarget.Width - HighlightDiameter) / 2,
                (HighlightTarget.Height - HighlightDiameter) / 2);

            var bounds = new Rectangle(
                diameterOffseted.X,
                diameterOffseted.Y,
                HighlightDiameter,
                HighlightDiameter);

            if (HighlightScrollView != null)
            {
                var scrollViewLocation = AbsoluteContainer.GetLocationInAncestor(HighlightScrollView);

                if (diameterOffseted.X < scrollViewLocation.X
                    || diameterOffseted.Y < scrollViewLocation.Y
                    || diameterOffseted.X + HighlightDiameter > scrollViewLocation.X + HighlightScrollView.Width
                    || diameterOffseted.Y + HighlightDiameter > scrollViewLocation.Y + HighlightScrollView.Height)
                {
                    bounds = new Rectangle(0, 0, 0, 0);
                }
            }

            // Failures are only logged, so Start and the scroll handler carry on without throwing.
            try
            {
                if (AbsoluteContainer.Children.Contains(HighlightView))
                {
                    AbsoluteLayout.SetLayoutBounds(HighlightView, bounds);
                }
                else
                {
                    AbsoluteContainer.Children.Add(HighlightView, bounds);
                }
            }
            catch (Exception ex)
            {
                Log.Warn(Tag, "Failed to update highlighter bounds, ex=" + ex);
            }
        }

        private void OnHighlightedButtonClicked(object sender, EventArgs e)
        {
            if (sender is TelralorIconButton iconButton)
            {
                iconButton.ClickedCustom -= OnHighlightedButtonClicked;
            }

            Stop();
        }

        /// <summary>
        /// Can be called repeatedly: removing an unsubscribed handler does nothing, and the oval is
        /// removed only if present. HighlightScrollView stays set, which is why Start unhooks it
        /// again before hooking a new one.
        /// </summary>
        public void Stop()
        {
            if (HighlightScrollView != null)
            {
                HighlightScrollView.Scrolled -= OnHighlightScrollViewScrolled;
            }

            if (AbsoluteContainer.Children.Contains(HighlightView))
            {
                AbsoluteContainer.Children.Remove(HighlightView);
            }

            AbsoluteContainer.AbortAnimation(HighlightAnimationTag);
        }

        private void OnHighlightScrollViewScrolled(object sender, ScrolledEventArgs e)
        {
            UpdateHighlighterBounds();
        }
    }
}
