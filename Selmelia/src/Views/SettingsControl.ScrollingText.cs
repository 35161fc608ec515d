/*
 * Scrolls a TextBlock that is wider than its container to the left and back in a repeating
 * 10-second loop, and optionally fades two edge rectangles in step with the scroll. The single
 * method measures the text, returns early when motion is reduced or nothing overflows, then builds
 * three keyframe timelines that share the same 10-second period. It starts one timeline on the
 * supplied TranslateTransform's X and the other two on the rectangles' opacity.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;
using System.Text.Json;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using Binding = System.Windows.Data.Binding;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Windows.Data;
using System.Net.Http.Json;
namespace Selmelia.Views
{
    /// <summary>
    /// Interaction logic for SettingsControl.xaml
    /// </summary>
    public partial class SettingsControl : System.Windows.Controls.UserControl
    {
        private void StartScrollingAnimationWithFade(System.Windows.Controls.TextBlock textBlock, System.Windows.Media.TranslateTransform transform,
            double containerWidth, System.Windows.Shapes.Rectangle fadeLeft = null, System.Windows.Shapes.Rectangle fadeRight = null)
        {
            if (textBlock == null || transform == null) return;
            // Settings are reloaded on every call. When ReduceMotion is true the method returns
            // without starting anything, and any animation already running on these elements is
            // left as it is. Null settings let the animation proceed.
            var s = Utilities.UserSettings.LoadSettings();
            if (s?.ReduceMotion == true) return;

            // Measuring against infinite space gives the text's natural single-line width rather
            // than a clipped one. Text that is equal to or narrower than the container returns
            // here without animating.
            textBlock.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            var textWidth = textBlock.DesiredSize.Width;
            if (textWidth <= containerWidth) return;

            // The extra 50 units carry the text past its last character. For example, text 300
            // wide in a container 200 wide gives 300 - 200 + 50 = 150, so the text slides to X =
            // -150.
            var overflow = textWidth - containerWidth + 50;
            var animation = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            // The scroll holds at 0 for 1.5 s, slides to -overflow by 5 s, and pauses there until
            // 6.5 s. It then slides back to 0 by 10 s and repeats forever.
            animation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(0))));
            animation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(1.5))));
            animation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(-overflow, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(5))));
            animation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(-overflow, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(6.5))));
            animation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(10))));

            var fadeRightAnimation = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            // Opacity is 0 while the text rests at its start. It rises to 1 just after the scroll
            // begins and falls back to 0 as the text returns at 10 s.
            fadeRightAnimation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0d, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(0))));
            fadeRightAnimation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0d, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(1.5))));
            fadeRightAnimation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1d, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(1.8))));
            fadeRightAnimation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1d, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(9.7))));
            fadeRightAnimation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0d, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(10))));

            var fadeLeftAnimation = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            // Opacity starts at 1 and drops to 0 just as the text reaches its end position at 5 s.
            // It stays at 0 through the pause and returns to 1 once the scroll back starts.
            fadeLeftAnimation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1d, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(0))));
            fadeLeftAnimation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1d, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(4.7))));
            fadeLeftAnimation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0d, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(5))));
            fadeLeftAnimation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0d, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(6.5))));
            fadeLeftAnimation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1d, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(6.8))));
            fadeLeftAnimation.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1d, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(10))));

            // In WPF, BeginAnimation replaces any animation already on the property, so calling
            // this method again restarts the loop instead of stacking animations.
            transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, animation);
            // Either rectangle may be null and is then skipped. The fadeLeft rectangle takes the
            // timeline that shows while the text is scrolled away from its start, and fadeRight
            // takes the one that hides while the text sits at its end.
            fadeLeft?.BeginAnimation(UIElement.OpacityProperty, fadeRightAnimation);
            fadeRight?.BeginAnimation(UIElement.OpacityProperty, fadeLeftAnimation);
        }
    }
}
