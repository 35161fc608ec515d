/*
 * Fills a Canvas with simple shapes and moves each one by its own fixed velocity on a 33 ms
 * DispatcherTimer, wrapping shapes that leave the edges back in on the other side. SetEffect
 * discards all particles and builds a new set for the effect key, but only when the control has a
 * size. While an effect is named but has no particles, SizeChanged retries it. The timer is
 * stopped on Unloaded and restarted on Loaded only if particles exist.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Native particle background behind a window or a theme preview. SetEffect takes the effect
    /// key ("Rain", "Bubbles", "FloatingShapes", "MeteorShower"); "None" or an unknown key clears
    /// it. Web-rendered themes ("WebView:...") are drawn elsewhere.
    /// </summary>
    public class AnimatedBackgroundControl : Canvas
    {
        /// <summary>
        /// X and Y are canvas coordinates in pixels; Dx and Dy are pixels moved per tick.
        /// </summary>
        private sealed class Particle
        {
            public Shape Shape = null!;
            public double X, Y, Dx, Dy;
        }

        private readonly List<Particle> _particles = new();
        private readonly Random _random = new();
        private readonly DispatcherTimer _timer;
        private string _effect = "None";

        public AnimatedBackgroundControl()
        {
            // The background does not take mouse input, so clicks go to whatever lies beneath it.
            IsHitTestVisible = false;
            ClipToBounds = true;
            // 33 ms is roughly 30 ticks per second.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _timer.Tick += (_, _) => Step();
            Unloaded += (_, _) => _timer.Stop();
            Loaded += (_, _) => { if (_particles.Count > 0) _timer.Start(); };
            // Rebuilds only when no particles exist, so resizing an active effect keeps the
            // existing particles where they are.
            SizeChanged += (_, _) => { if (_particles.Count == 0 && _effect != "None") SetEffect(_effect); };
        }

        public string CurrentEffect => _effect;

        public void SetEffect(string effect)
        {
            // Keys are matched exactly, so "rain" behaves like "None" and clears the canvas.
            _effect = string.IsNullOrWhiteSpace(effect) ? "None" : effect.Trim();
            _timer.Stop();
            _particles.Clear();
            Children.Clear();

            int count = _effect switch
            {
                "Rain" => 80,
                "Bubbles" => 30,
                "FloatingShapes" => 18,
                "MeteorShower" => 12,
                _ => 0
            };
            // At zero size the effect name is kept but nothing is built; the SizeChanged handler
            // builds it later.
            if (count == 0 || ActualWidth <= 0 || ActualHeight <= 0)
                return;

            for (int i = 0; i < count; i++)
            {
                var particle = CreateParticle();
                // A random starting height spreads the particles over the whole area instead of
                // all of them entering from the top.
                particle.Y = _random.NextDouble() * ActualHeight;
                _particles.Add(particle);
                Children.Add(particle.Shape);
                Place(particle);
            }

            // When the control is not loaded yet, its Loaded handler starts the timer.
            if (IsLoaded)
                _timer.Start();
        }

        private Particle CreateParticle()
        {
            // AccentBrush is looked up for each particle, with white as the fallback.
            var brush = TryFindResource("AccentBrush") as Brush ?? Brushes.White;
            var p = new Particle { X = _random.NextDouble() * ActualWidth };
            switch (_effect)
            {
                case "Rain":
                    p.Shape = new Line { X2 = 2, Y2 = 14, Stroke = brush, StrokeThickness = 1, Opacity = 0.35 };
                    p.Dx = 1; p.Dy = 12 + _random.NextDouble() * 6;
                    break;
                case "Bubbles":
                    double size = 6 + _random.NextDouble() * 14;
                    p.Shape = new Ellipse { Width = size, Height = size, Stroke = brush, StrokeThickness = 1, Opacity = 0.4 };
                    p.Dx = (_random.NextDouble() - 0.5) * 0.6; p.Dy = -(0.6 + _random.NextDouble() * 1.2);
                    break;
                case "FloatingShapes":
                    double side = 20 + _random.NextDouble() * 40;
                    p.Shape = _random.Next(2) == 0
                        ? new Ellipse { Width = side, Height = side, Fill = brush, Opacity = 0.08 }
                        : new Rectangle { Width = side, Height = side, Fill = brush, Opacity = 0.08 };
                    p.Dx = (_random.NextDouble() - 0.5) * 0.8; p.Dy = (_random.NextDouble() - 0.5) * 0.8;
                    break;
                // Only MeteorShower reaches this case, because every other key yields a count of 0
                // and returns before any particle is created.
                default: // MeteorShower
                    p.Shape = new Line { X2 = 40, Y2 = -24, Stroke = brush, StrokeThickness = 1.5, Opacity = 0.6 };
                    // Meteors move left and down, for example Dx -10 and Dy 6 per tick.
                    p.Dx = -(8 + _random.NextDouble() * 6); p.Dy = 5 + _random.NextDouble() * 3;
                    break;
            }
            return p;
        }

        private void Step()
        {
            double width = ActualWidth, height = ActualHeight;
            foreach (var p in _particles)
            {
                p.X += p.Dx;
                p.Y += p.Dy;

                // Particles leaving the area re-enter on the opposite side.
                if (p.Y > height + 40) { p.Y = -40; p.X = _random.NextDouble() * width; }
                else if (p.Y < -40) { p.Y = height + 40; p.X = _random.NextDouble() * width; }
                if (p.X < -60) p.X = width + 40;
                else if (p.X > width + 60) p.X = -40;

                Place(p);
            }
        }

        /// <summary>
        /// Writes the particle's position into the shape's Canvas.Left and Canvas.Top.
        /// </summary>
        private static void Place(Particle p)
        {
            SetLeft(p.Shape, p.X);
            SetTop(p.Shape, p.Y);
        }
    }
}
