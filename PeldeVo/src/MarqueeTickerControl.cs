/*
 * Scrolls one line of text from the right edge to past the left edge at a constant 40 pixels per
 * second, looping forever, with the Canvas clipping the overflow; the animation restarts on load,
 * on resize and on each SetText.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PeldeVo
{
    /// <summary>
    /// 公告欄的絲滑動畫跑馬燈組件。
    /// </summary>
    public sealed class MarqueeTickerControl : Canvas
    {
        private double _textWidth = 0;
        private readonly TextBlock _textBlock = new TextBlock();
        private readonly TranslateTransform _transform = new TranslateTransform();
        /// <summary>
        /// Assumed width until the first SizeChanged supplies the real one.
        /// </summary>
        private double _containerWidth = 1000;

        public MarqueeTickerControl()
        {
            this.ClipToBounds = true;
            this.Height = 24;
            
            _textBlock.Foreground = AppTheme.BrushBrassHi;
            _textBlock.FontSize = 12.5;
            _textBlock.FontFamily = AppTheme.BodyFont;
            _textBlock.VerticalAlignment = VerticalAlignment.Center;
            _textBlock.RenderTransform = _transform;
            this.Children.Add(_textBlock);

            this.Loaded += (s, e) => RestartAnimation();
            this.SizeChanged += (s, e) => 
            {
                _containerWidth = this.ActualWidth;
                RestartAnimation();
            };
        }

        public void SetText(string text)
        {
            _textBlock.Text = text;
            // Measuring with unlimited width gives the full single-line width that the scroll
            // distance needs.
            _textBlock.Measure(new Size(double.PositiveInfinity, 24));
            _textWidth = _textBlock.DesiredSize.Width;
            RestartAnimation();
        }

        private void RestartAnimation()
        {
            // Nothing animates until SetText supplies a text with positive width.
            if (_textWidth <= 0 || _containerWidth <= 0) return;

            // Passing null removes the running animation so the new one starts cleanly from fromX.
            _transform.BeginAnimation(TranslateTransform.XProperty, null);
            
            double fromX = _containerWidth;
            double toX = -_textWidth - 40;
            double distance = fromX - toX;
            double speed = 40.0; // 40 px/sec
            // A 600-wide container and 360-wide text give 600 to -400, a distance of 1000, so 25
            // seconds per pass; the extra 40 leaves a gap before the text re-enters.
            double durationSec = distance / speed;

            var anim = new DoubleAnimation(fromX, toX, TimeSpan.FromSeconds(durationSec))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };

            _transform.BeginAnimation(TranslateTransform.XProperty, anim);
        }
    }
}
