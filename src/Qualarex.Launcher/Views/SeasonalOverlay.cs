/*
 * Draws a non-interactive layer of drifting particles, plus a string of blinking lights for some
 * themes, chosen by ThemeId. Setting ThemeId shows the control only for themes ThemeManager
 * reports as seasonal, and starts or stops a 50 ms timer. The timer runs only while the control is
 * both loaded and visible. Each Tick moves the particles by real elapsed time and requests a
 * redraw. Render maps the particles' 0..1 positions onto the current bounds and picks a brush set
 * and shape per theme. The same 42 particles are reused for every theme.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Qualarex.Launcher.Themes;

namespace Qualarex.Launcher.Views;

public sealed class SeasonalOverlay : Control
{
    private readonly DispatcherTimer _timer;
    private readonly List<Particle> _particles = [];
    /// <summary>
    /// The fixed seed gives the same starting layout on every launch.
    /// </summary>
    private readonly Random _random = new(20261201);
    private bool _loaded;
    /// <summary>
    /// Seconds accumulated across ticks; these drive the sideways sway and the blinking of the
    /// lights.
    /// </summary>
    private double _clock;
    private long _lastTick;
    private string _themeId = "";

    public SeasonalOverlay()
    {
        // Clicks pass through to the controls underneath.
        IsHitTestVisible = false;
        // Particles wrap at 0.04 beyond each edge, so clipping keeps them from drawing outside the
        // control.
        ClipToBounds = true;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _timer.Tick += Tick;

        for (var i = 0; i < 42; i++)
            _particles.Add(CreateParticle());

        // ThemeId may be set before loading, so the timer is only started here if that theme
        // already made the control visible.
        Loaded += (_, _) =>
        {
            _loaded = true;
            if (IsVisible)
                Start();
        };
        Unloaded += (_, _) =>
        {
            _loaded = false;
            _timer.Stop();
        };
    }

    public string ThemeId
    {
        get => _themeId;
        set
        {
            // Null is treated as "", so the comparisons and theme checks below never see null.
            var normalized = value ?? "";
            if (_themeId == normalized) return;
            _themeId = normalized;
            var seasonal = ThemeManager.IsSeasonalTheme(_themeId);
            IsVisible = seasonal;
            if (seasonal && _loaded)
                Start();
            else
                _timer.Stop();
            InvalidateVisual();
        }
    }

    private Particle CreateParticle() => new()
    {
        X = _random.NextDouble(),
        Y = _random.NextDouble(),
        Speed = 0.025 + _random.NextDouble() * 0.075,
        Radius = 1.2 + _random.NextDouble() * 2.1,
        Drift = 0.004 + _random.NextDouble() * 0.016,
        Phase = _random.NextDouble() * Math.PI * 2
    };

    private void Start()
    {
        // Returning early keeps _lastTick from being reset while the timer is already running.
        if (_timer.IsEnabled) return;
        // A fresh timestamp keeps the first delta from including the time since the last stop.
        _lastTick = Stopwatch.GetTimestamp();
        _timer.Start();
        InvalidateVisual();
    }

    private void Tick(object? sender, EventArgs e)
    {
        if (!_loaded || !IsVisible) return;
        var now = Stopwatch.GetTimestamp();
        // The step is capped at 0.15 s, so after a 2 s stall a particle with Speed 0.1 moves only
        // 0.015 of the height instead of jumping.
        var delta = Math.Clamp((now - _lastTick) / (double)Stopwatch.Frequency, 0, 0.15);
        _lastTick = now;
        _clock += delta;

        // The summer theme rises and all other themes fall. Speed ranges from 0.025 to 0.1 of the
        // height per second, so a crossing takes 10–40 s.
        var rising = _themeId == "summer";
        foreach (var p in _particles)
        {
            p.Y += (rising ? -1 : 1) * p.Speed * delta;
            // A particle leaves fully past the edge before it reappears at the opposite margin
            // with a new random X.
            if (rising && p.Y < -0.04)
            {
                p.Y = 1.04;
                p.X = _random.NextDouble();
            }
            else if (!rising && p.Y > 1.04)
            {
                p.Y = -0.04;
                p.X = _random.NextDouble();
            }
        }
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // The size check skips drawing before layout has given the control a real size.
        if (!ThemeManager.IsSeasonalTheme(_themeId) || Bounds.Width <= 0 || Bounds.Height <= 0)
            return;

        var width = Bounds.Width;
        var height = Bounds.Height;
        // Lights are drawn before the particles, so the particles paint over them.
        if (_themeId is "winter" or "anniversary" or "birthday")
            DrawLights(context, width, _themeId == "winter");

        // Birthday, anniversary and any other seasonal id fall through to the Celebration brushes.
        var particleBrushes = _themeId switch
        {
            "winter" => new[] { Snow },
            "autumn" => AutumnLeaves,
            "spring" or "march8" or "easter" => SpringPetals,
            "summer" => SummerLights,
            "halloween" => HalloweenLights,
            "feb23" => BlueSparks,
            "may9" => May9Sparks,
            _ => Celebration
        };

        for (var i = 0; i < _particles.Count; i++)
        {
            var p = _particles[i];
            // Sway moves X by up to ±Drift (0.004–0.02 of the width), with a period of 2π/0.7,
            // about 9 s.
            var x = (p.X + Math.Sin(_clock * 0.7 + p.Phase) * p.Drift) * width;
            var y = p.Y * height;
            // Indexing by i % length means each particle keeps its colour between frames.
            var brush = particleBrushes[i % particleBrushes.Length];
            if (_themeId == "winter")
                context.DrawEllipse(brush, null, new Point(x, y), p.Radius * 0.65, p.Radius * 0.65);
            else if (_themeId == "autumn")
            {
                context.DrawEllipse(brush, null, new Point(x, y), p.Radius * 1.7, p.Radius * 0.75);
                context.DrawLine(new Pen(brush, 0.6), new Point(x - p.Radius, y), new Point(x + p.Radius, y));
            }
            else if (_themeId is "spring" or "march8" or "easter")
                context.DrawEllipse(brush, null, new Point(x, y), p.Radius * 1.25, p.Radius * 0.7);
            else if (_themeId is "birthday" or "anniversary")
                context.DrawRectangle(brush, null, new Rect(x, y, p.Radius * 1.5, p.Radius * 2.2));
            else if (_themeId == "may9")
            {
                var r = p.Radius * 0.85;
                context.DrawEllipse(brush, null, new Point(x, y), r, r);
            }
            else if (_themeId == "feb23")
            {
                var r = p.Radius * 1.3;
                var pen = new Pen(brush, 1);
                context.DrawLine(pen, new Point(x - r, y), new Point(x + r, y));
                context.DrawLine(pen, new Point(x, y - r), new Point(x, y + r));
            }
            else
                context.DrawEllipse(brush, null, new Point(x, y), p.Radius, p.Radius);
        }
    }

    /// <summary>
    /// The bulb count is width/48 clamped to 8..28; for example, a width of 960 gives 20 segments
    /// and 21 bulbs. The wire sags from y=12 at the ends to y=19 in the middle.
    /// </summary>
    private void DrawLights(DrawingContext context, double width, bool winter)
    {
        var count = Math.Clamp((int)(width / 48), 8, 28);
        var wirePen = new Pen(Wire, 1.4);
        var previous = new Point(0, 12);
        for (var i = 0; i <= count; i++)
        {
            var x = width * i / count;
            var y = 12 + 7 * Math.Sin(Math.PI * i / count);
            var point = new Point(x, y);
            if (i > 0)
                context.DrawLine(wirePen, previous, point);
            previous = point;
        }
        // Bulbs are drawn in a second pass so they cover the wire.
        for (var i = 0; i <= count; i++)
        {
            var x = width * i / count;
            var y = 12 + 7 * Math.Sin(Math.PI * i / count);
            var brush = winter ? HolidayLights[i % HolidayLights.Length] : Celebration[i % Celebration.Length];
            // Opacity swings between 0.36 and 1.0. The offset i*1.73 keeps neighbouring bulbs
            // blinking out of step.
            var opacity = 0.68 + 0.32 * Math.Sin(_clock * 1.4 + i * 1.73);
            // A faint halo at 18% of the bulb's opacity sits behind the bulb itself.
            using (context.PushOpacity(opacity * 0.18))
                context.DrawEllipse(brush, null, new Point(x, y + 6), 8, 8);
            using (context.PushOpacity(opacity))
                context.DrawEllipse(brush, null, new Point(x, y + 6), 3, 4.1);
        }
    }

    /// <summary>
    /// Parses the hex colour and replaces its alpha with the given value.
    /// </summary>
    private static IBrush Brush(string hex, byte alpha)
    {
        var color = Color.Parse(hex);
        return new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
    }

    private sealed class Particle
    {
        /// <summary>
        /// X and Y are fractions of the bounds, Speed is a fraction of the height per second,
        /// Radius is in pixels, Drift is the sway amplitude as a fraction of the width, and Phase
        /// is in radians.
        /// </summary>
        public double X, Y, Speed, Radius, Drift, Phase;
    }

    private static readonly IBrush Snow = Brush("#bdefff", 170);
    private static readonly IBrush Wire = Brush("#4e5a7e", 185);
    private static readonly IBrush[] HolidayLights =
    [
        Brush("#ffe7a5", 255), Brush("#9fdcff", 255), Brush("#9af0c8", 255),
        Brush("#ffb5cd", 255), Brush("#dfbaff", 255)
    ];
    private static readonly IBrush[] AutumnLeaves =
    [
        Brush("#d77b3b", 155), Brush("#e8a855", 165), Brush("#ae5a34", 160),
        Brush("#ceb455", 158)
    ];
    private static readonly IBrush[] SpringPetals =
    [
        Brush("#f3a5c1", 150), Brush("#f7d4e5", 155), Brush("#c4e7b8", 140)
    ];
    private static readonly IBrush[] SummerLights =
    [
        Brush("#fff2a0", 180), Brush("#ccf5ed", 155), Brush("#aee7ff", 145)
    ];
    private static readonly IBrush[] HalloweenLights =
    [
        Brush("#ffa553", 160), Brush("#9c7ce2", 155), Brush("#e8a3ff", 145)
    ];
    private static readonly IBrush[] Celebration =
    [
        Brush("#ffe0a1", 165), Brush("#ffa5c0", 150), Brush("#b6edfd", 150),
        Brush("#bbefb0", 150), Brush("#cbb5ff", 150)
    ];
    private static readonly IBrush[] BlueSparks =
    [
        Brush("#a4dbff", 170), Brush("#cdeeff", 160), Brush("#7bbbe6", 140)
    ];
    private static readonly IBrush[] May9Sparks =
    [
        Brush("#f6d68d", 180), Brush("#de9e57", 170), Brush("#a94d48", 145),
        Brush("#edd1a0", 170)
    ];
}
