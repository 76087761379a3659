/*
 * Builds a rounded panel that paints the part of a LiquidScene lying behind it, optionally through
 * a RefractionEffect, under tint, highlight, glint and rim layers, with the caller's content above
 * them. Align keeps a VisualBrush viewbox matched to the panel's position in the scene after
 * layout passes. UpdateLens reshapes the clip, rim corners and lens inputs whenever the size or
 * Depth changes. When transparency is on and motion is not reduced, an ElasticMotion drives
 * springs from mouse events, and its update callback writes Depth, which feeds back into
 * UpdateLens through the property's change handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace GatherLinkWindows
{
    internal sealed class GlassPanel : Border
    {
        /// <summary>
        /// Changing Depth reruns UpdateLens, so the clip corner and lens pressure follow the
        /// compression spring on each frame it moves.
        /// </summary>
        public static readonly DependencyProperty DepthProperty =
            DependencyProperty.Register("Depth", typeof(double), typeof(GlassPanel),
                new PropertyMetadata(0d, delegate(DependencyObject obj, DependencyPropertyChangedEventArgs e)
                {
                    ((GlassPanel)obj).UpdateLens();
                }));

        public double Depth { get { return (double)GetValue(DepthProperty); } set { SetValue(DepthProperty, value); } }
        /// <summary>
        /// The scene whose pixels the sample brush shows; Align measures the panel's offset against
        /// it.
        /// </summary>
        private readonly LiquidScene source;
        private readonly VisualBrush sample;
        private readonly Grid layers, lensLayer;
        private readonly RefractionEffect lens;
        private readonly Border edgeRim;
        private readonly bool reducedMotion;
        private readonly double radius;
        /// <summary>
        /// Last viewbox applied by Align, compared so the brush is only reassigned when the panel
        /// moves or resizes within the scene.
        /// </summary>
        private Rect previous;

        public GlassPanel(LiquidScene scene, UIElement child, Color tint, Color accent,
                          double radius, double intensity, bool transparency, bool reduceMotion)
        {
            source = scene;
            this.radius = radius;
            reducedMotion = reduceMotion;
            CornerRadius = new CornerRadius(radius);
            Background = Brushes.Transparent;

            layers = new Grid();
            // Absolute viewbox units let Align set the sampled region in scene coordinates, and
            // Fill stretches that region over the panel; since the region is sized to the panel,
            // the mapping is one to one.
            sample = new VisualBrush(scene)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.Fill,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };

            lensLayer = new Grid { IsHitTestVisible = false };
            // Without transparency no scene layer is added and the wash below is opaque, so the
            // panel shows only solid tint.
            if (transparency)
            {
                lensLayer.Children.Add(new Border { Background = sample });
                // The refraction effect needs pixel shader 2.0; without it the scene is shown
                // unrefracted and lens stays null, which every later use checks.
                if (RenderCapability.IsPixelShaderVersionSupported(2, 0))
                {
                    lens = new RefractionEffect { Strength = intensity };
                    lensLayer.Effect = lens;
                }
                layers.Children.Add(lensLayer);
            }

            LinearGradientBrush wash = new LinearGradientBrush();
            wash.StartPoint = new Point(0, 0); wash.EndPoint = new Point(1, 1);
            // Alpha runs from 24 to 58 along the diagonal when transparent, letting the sampled
            // scene show through, and is 255 otherwise.
            wash.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(transparency ? 24 : 255), tint.R, tint.G, tint.B), 0));
            wash.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(transparency ? 58 : 255), tint.R, tint.G, tint.B), 1));
            layers.Children.Add(new Border { Background = wash, IsHitTestVisible = false });

            LinearGradientBrush highlight = new LinearGradientBrush();
            highlight.StartPoint = new Point(0, 0); highlight.EndPoint = new Point(.8, 1);
            highlight.GradientStops.Add(new GradientStop(Color.FromArgb(19, 255, 255, 255), 0));
            highlight.GradientStops.Add(new GradientStop(Colors.Transparent, .26));
            layers.Children.Add(new Border { Background = highlight, IsHitTestVisible = false });
            // Specular glint kept separate from the tint/highlight composite so elastic hover
            // can animate its opacity independently instead of restyling the main panel.
            RadialGradientBrush reflection = new RadialGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute, RadiusX = 36, RadiusY = 24
            };
            // Radii are in pixels because of the Absolute mapping, and the update callback places
            // Center in pixels too.
            reflection.GradientStops.Add(new GradientStop(Color.FromArgb(22, 255, 255, 255), 0));
            reflection.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            Border sheen = new Border { Background = reflection, Opacity = 0, IsHitTestVisible = false };
            layers.Children.Add(sheen);

            // Bright at its start and accent-coloured at its end; the update callback slides both
            // endpoints with the pointer.
            LinearGradientBrush rim = new LinearGradientBrush();
            rim.StartPoint = new Point(0, 0); rim.EndPoint = new Point(1, 1);
            rim.GradientStops.Add(new GradientStop(Color.FromArgb(150, 255, 255, 255), 0));
            rim.GradientStops.Add(new GradientStop(Color.FromArgb(17, 255, 255, 255), .33));
            rim.GradientStops.Add(new GradientStop(Color.FromArgb(15, 255, 255, 255), .68));
            rim.GradientStops.Add(new GradientStop(Color.FromArgb(108, accent.R, accent.G, accent.B), 1));

            if (transparency && !reduceMotion)
            {
                SpringValue compression = null, px = null, py = null, light = null;
                // Runs on each rendered frame while a spring moves and once per mouse move.
                // Example: on a 200-wide panel with the pointer at x 50, pos.X is .25, the glint
                // centre sits at 50 px, rim start X becomes .075 - .15 = -.075 and end X .85 +
                // .0375 = .8875.
                Action update = delegate
                {
                    Depth = compression.Value;
                    Point pos = new Point(px.Value, py.Value);
                    reflection.Center = reflection.GradientOrigin = new Point(
                        pos.X * ActualWidth, pos.Y * ActualHeight);
                    sheen.Opacity = Math.Max(0, Math.Min(1, light.Value));
                    rim.StartPoint = new Point(pos.X * .3 - .15, pos.Y * .3 - .15);
                    rim.EndPoint = new Point(.85 + pos.X * .15, .85 + pos.Y * .15);
                    if (lens != null) lens.Pointer = pos;
                };
                ElasticMotion motion = new ElasticMotion(this, update);
                // The springs are created after the delegate, which captures the variables; it
                // only runs once the motion starts, by which point all four are assigned. Pointer
                // springs start at the centre, .5.
                compression = motion.Add(0); px = motion.Add(.5); py = motion.Add(.5); light = motion.Add(0);
                motion.Add(0); motion.Add(0);

                MouseMove += delegate(object sender, System.Windows.Input.MouseEventArgs e)
                {
                    Point p = e.GetPosition(this);
                    // Position is normalised to 0..1 and clamped, and Math.Max(1, ...) keeps a
                    // zero size from dividing by zero. Value and Target are set together so the
                    // glint jumps to the pointer instead of springing toward it.
                    px.Value = px.Target = Math.Max(0, Math.Min(1, p.X / Math.Max(1, ActualWidth)));
                    py.Value = py.Target = Math.Max(0, Math.Min(1, p.Y / Math.Max(1, ActualHeight)));
                    light.Value = light.Target = 1;
                    // Applies glint, rim tilt and lens pointer at once, because the springs set here
                    // are already settled and the motion only runs the update while one is moving.
                    update();
                };
                MouseLeave += delegate(object sender, System.Windows.Input.MouseEventArgs e)
                {
                    light.Value = light.Target = 0;
                    // Opacity is zeroed directly because light is now settled and the update
                    // callback may not run again to hide the sheen.
                    sheen.Opacity = 0;
                    motion.Target(compression, 0, 320, .44); // settle, not a timed reset
                };
                PreviewMouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs e)
                {
                    motion.Target(compression, 1, 800, .83); // squeeze on
                };
                PreviewMouseLeftButtonUp += delegate(object sender, System.Windows.Input.MouseButtonEventArgs e)
                {
                    motion.Target(compression, 0, 280, .44); // release likewise
                };
                // Losing capture without a button-up still releases the squeeze.
                LostMouseCapture += delegate(object sender, System.Windows.Input.MouseEventArgs e)
                {
                    motion.Target(compression, 0, 280, .44);
                };
            }

            // Content sits above the glass layers and below the rim, and is the only layer added
            // here that takes hit tests.
            layers.Children.Add(new Border { Child = child });
            edgeRim = new Border
            {
                CornerRadius = new CornerRadius(radius), BorderBrush = rim,
                BorderThickness = new Thickness(.8), IsHitTestVisible = false
            };
            layers.Children.Add(edgeRim);
            SizeChanged += delegate { UpdateLens(); };
            // LayoutUpdated follows every layout pass, so Align also sees moves caused by
            // ancestors rather than only this panel's own resizes.
            LayoutUpdated += Align;
            Child = layers;
        }

        private void UpdateLens()
        {
            // Returns until the panel has a size, and also when layers has not yet been assigned.
            if (layers == null || ActualWidth <= 0 || ActualHeight <= 0) return;
            // The corner grows by 3 px per unit of Depth but is capped at 49% of the shorter side.
            // Example: radius 20 and Depth 1 give 23; on a 40 by 100 panel the cap is 19.6, so
            // 19.6 is used.
            double cornerRadius = Math.Min(Math.Min(ActualWidth, ActualHeight) * .49, radius + Depth * 3);
            layers.Clip = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight),
                cornerRadius, cornerRadius);
            if (edgeRim != null) edgeRim.CornerRadius = new CornerRadius(cornerRadius);
            if (lens != null)
            {
                lens.PanelSize = new Point(ActualWidth, ActualHeight);
                lens.Corner = cornerRadius;
                lens.Pressure = Depth;
            }
        }

        private void Align(object sender, EventArgs e)
        {
            // Skips hidden or zero-width panels and a scene that has no parent.
            if (!IsVisible || ActualWidth <= 0 || source.Parent == null) return;
            try
            {
                // Panel origin in the scene's coordinates; TransformToVisual throws
                // InvalidOperationException when the two visuals share no common ancestor, and
                // that pass is then skipped.
                Point origin = TransformToVisual(source).Transform(new Point(0, 0));
                Rect sampleRect = new Rect(origin.X, origin.Y, ActualWidth, ActualHeight);
                if (sampleRect != previous)
                {
                    sample.Viewbox = sampleRect;
                    previous = sampleRect;
                }
            }
            catch (InvalidOperationException) { }
        }
    }
}
