using System;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Selmelia.Utilities
{
    public static class BrushAnimationExtensions
    {
        /// <summary>
        /// Fades the brush to the colour over the given milliseconds; the task ends with the fade.
        /// A frozen brush cannot be animated, so it completes at once.
        /// </summary>
        public static Task AnimateTo(this SolidColorBrush brush, Color color, int durationMs)
        {
            if (brush == null || brush.IsFrozen) return Task.CompletedTask;
            var done = new TaskCompletionSource<bool>();
            var animation = new ColorAnimation { To = color, Duration = TimeSpan.FromMilliseconds(durationMs) };
            animation.Completed += (s, e) => done.TrySetResult(true);
            brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            return done.Task;
        }
    }
}
