/*
 * Gives WPF elements spring-driven and eased motion, skipping animation when reduced motion is
 * requested. NaturalMotion attaches squash-and-hover scaling to buttons and eases entrances and
 * progress values. SpringValue advances one damped spring analytically, and ElasticMotion owns a
 * list of them, subscribing to CompositionTarget.Rendering only while its element is loaded and
 * some spring is unsettled, then calling its update callback after each step. SmoothProgress
 * routes changes of its Target property through NaturalMotion.Progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GatherLinkWindows
{
    internal static class NaturalMotion
    {
        /// <summary>
        /// Marks buttons that already have motion, so Attach, which AttachAll can reach repeatedly,
        /// never stacks a second ScaleTransform and set of handlers.
        /// </summary>
        private static readonly DependencyProperty AttachedProperty =
            DependencyProperty.RegisterAttached(
                "Attached", typeof(bool), typeof(NaturalMotion), new PropertyMetadata(false));

        /// <summary>
        /// Walks the logical tree depth first, including root itself, and attaches to every Button
        /// found; reduce only matters on the top call.
        /// </summary>
        public static void AttachAll(DependencyObject root, bool reduce)
        {
            if (reduce || root == null) return;
            if (root is Button)
            {
                Attach((Button)root, false);
            }
            foreach (object item in LogicalTreeHelper.GetChildren(root))
            {
                DependencyObject child = item as DependencyObject;
                if (child != null) AttachAll(child, false);
            }
        }

        /// <summary>
        /// Starts 5 px low at 0.96 opacity and eases both back over 180 ms, replacing any existing
        /// RenderTransform.
        /// </summary>
        public static void Enter(FrameworkElement element, bool reduce)
        {
            if (reduce) return;
            element.Opacity = 0.96;
            TranslateTransform translate = new TranslateTransform(0, 5);
            element.RenderTransform = translate;
            element.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
            translate.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(5, 0, TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
        }

        public static void Attach(Button button, bool reduce)
        {
            if (reduce || (bool)button.GetValue(AttachedProperty)) return;
            button.SetValue(AttachedProperty, true);
            ScaleTransform scale = new ScaleTransform(1, 1);
            button.RenderTransformOrigin = new Point(0.5, 0.5);
            button.RenderTransform = scale;

            SpringValue pressure = null;
            SpringValue hover = null;
            // Full pressure widens X by 1.8% and flattens Y by 7.5%, and full hover grows both by
            // 0.7%. Example: pressure 1 and hover 1 give ScaleX 1.025 and ScaleY 0.932.
            ElasticMotion motion = new ElasticMotion(button, delegate
            {
                scale.ScaleX = 1 + pressure.Value * 0.018 + hover.Value * 0.007;
                scale.ScaleY = 1 - pressure.Value * 0.075 + hover.Value * 0.007;
            });
            pressure = motion.Add(0);
            hover = motion.Add(0);

            // Hover and press targets are ignored on a disabled button, but leave, release and
            // lost capture always return the springs to rest.
            button.MouseEnter += delegate { if (button.IsEnabled) motion.Target(hover, 1, 300, 0.78); };
            button.MouseLeave += delegate { motion.Target(hover, 0, 250, 0.72); motion.Target(pressure, 0, 320, 0.45); };
            button.PreviewMouseLeftButtonDown += delegate { if (button.IsEnabled) motion.Target(pressure, 1, 950, 0.83); };
            button.PreviewMouseLeftButtonUp += delegate { motion.Target(pressure, 0, 320, 0.45); };
            button.LostMouseCapture += delegate { motion.Target(pressure, 0, 320, 0.45); };
        }

        public static void Progress(ProgressBar progress, double target, bool reduce)
        {
            if (reduce) { progress.Value = target; return; }
            // SnapshotAndReplace starts from the currently animated value, so rapid updates chain
            // without jumping; the animation holds its end value over the local Value.
            progress.BeginAnimation(ProgressBar.ValueProperty,
                new DoubleAnimation(target, TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut }
                },
                HandoffBehavior.SnapshotAndReplace);
        }
    }

    /// <summary>
    /// Stateful Apple-style elasticity instead of a timed bounce. Interruptions inherit the
    /// current velocity, so a tap isn't blended with rest or with an opposite gesture.
    /// </summary>
    internal sealed class SpringValue
    {
        internal double Value;
        internal double Velocity;
        internal double Target;
        /// <summary>
        /// These defaults hold until Target overwrites both on each retarget.
        /// </summary>
        internal double Stiffness = 300;
        internal double Damping = 0.65;
        internal SpringValue(double value) { Value = Target = value; }
        internal bool Settled
        {
            // Close enough to rest to snap; Advance then sets Value to Target and Velocity to
            // zero.
            get { return Math.Abs(Value - Target) < 0.0004 && Math.Abs(Velocity) < 0.004; }
        }
        internal void Advance(double seconds)
        {
            // Underdamped spring with unit mass: omega is the natural frequency, zeta the decay
            // rate and wd the damped frequency. Example: stiffness 300 and damping .65 give omega
            // ≈ 17.32, zeta ≈ 11.26, wd ≈ 13.16. Damping acts as a ratio and must stay below 1 for
            // wd to be real.
            double omega = Math.Sqrt(Stiffness);
            double zeta = Damping * omega;
            double wd = omega * Math.Sqrt(1 - Damping * Damping);
            double displacement = Value - Target;
            // Solve each step from its initial coordinate and velocity. Repeatedly applying
            // a closed-form step against the moving target fails for small delta times.
            double c1 = displacement;
            double c2 = (Velocity + zeta * displacement) / wd;
            double sin = Math.Sin(wd * seconds), cos = Math.Cos(wd * seconds);
            double envelope = Math.Exp(-zeta * seconds);
            Value = Target + envelope * (c1 * cos + c2 * sin);
            // Velocity is the time derivative of the Value expression, so the next step resumes
            // from the current motion.
            Velocity = envelope * (-zeta * (c1 * cos + c2 * sin) + wd * (-c1 * sin + c2 * cos));
            if (Settled) { Value = Target; Velocity = 0; }
        }
    }

    internal sealed class ElasticMotion
    {
        /// <summary>
        /// Number of drivers currently subscribed to Rendering, across all instances.
        /// </summary>
        internal static int ActiveDrivers { get; private set; }
        private readonly FrameworkElement owner;
        private readonly Action update;
        private readonly List<SpringValue> values = new List<SpringValue>();
        private bool listening;
        private long previous;

        internal ElasticMotion(FrameworkElement owner, Action update)
        {
            this.owner = owner;
            this.update = update;
            owner.Loaded += delegate { Start(); };
            // On unload the driver stops and snaps every spring to its target, so a reloaded
            // element starts at rest.
            owner.Unloaded += delegate { Stop(); foreach (SpringValue value in values) { value.Value = value.Target; value.Velocity = 0; } };
        }
        internal SpringValue Add(double value) { SpringValue spring = new SpringValue(value); values.Add(spring); return spring; }
        /// <summary>
        /// Retargeting keeps Value and Velocity, so an interrupted spring carries its motion into
        /// the new target.
        /// </summary>
        internal void Target(SpringValue value, double target, double stiffness, double damping)
        { value.Target = target; value.Stiffness = stiffness; value.Damping = damping; Start(); }
        private void Start()
        {
            // Guards against a double subscription, driving an unloaded element, and running
            // frames with nothing to move.
            if (listening || !owner.IsLoaded || values.TrueForAll(delegate(SpringValue value) { return value.Settled; }))
                return;
            // Resetting the timestamp keeps the first frame from counting time spent idle.
            previous = Stopwatch.GetTimestamp();
            CompositionTarget.Rendering += Render;
            listening = true; ActiveDrivers++;
        }
        private void Stop()
        {
            if (!listening) return;
            CompositionTarget.Rendering -= Render;
            listening = false; ActiveDrivers--;
        }
        private void Render(object sender, EventArgs e)
        {
            long now = Stopwatch.GetTimestamp();
            // The step is capped at 0.1 s, so after a 250 ms stall the springs advance only 0.1 s.
            double seconds = Math.Min(0.1, (now - previous) / (double)Stopwatch.Frequency);
            previous = now;
            foreach (SpringValue value in values) value.Advance(seconds);
            // Update runs after every spring has stepped, so it reads one consistent frame.
            update();
            if (values.TrueForAll(delegate(SpringValue value) { return value.Settled; })) Stop();
        }
    }

    internal sealed class SmoothProgress : ProgressBar
    {
        public static readonly DependencyProperty TargetProperty =
            DependencyProperty.Register("Target", typeof(double), typeof(SmoothProgress),
                new PropertyMetadata(0d, delegate(DependencyObject obj, DependencyPropertyChangedEventArgs args)
                {
                    SmoothProgress progress = (SmoothProgress)obj;
                    // Each new Target animates Value toward it, or sets it directly when
                    // ReducedMotion is true.
                    NaturalMotion.Progress(progress, (double)args.NewValue, progress.ReducedMotion);
                }));

        public bool ReducedMotion { get; set; }
    }
}
