/*
 * ShadowBorder is a Border that paints a feathered shadow outside its rounded frame, and can clip
 * its child to the frame's inner rounded corners. The shadow's look comes from attached properties
 * (color, size, vertical offset, and top and bottom toggles), and changing any of them repaints.
 * ClipChildToCorners and CornerRadius changes re-run arrange, where the clip is built. Painting
 * and clipping both use CreateCornerGeometry to build frozen rounded-rectangle outlines. Hit
 * testing is limited to RenderSize, so the shadow never takes mouse input. Failures in clipping or
 * painting are caught and logged, so layout and base rendering still go ahead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelviRo
{
    /// <summary>
    /// Border that can draw a soft shadow outside its frame (never under the frame itself).
    /// Geometry follows the Border CornerRadius.
    /// Shadow Size: 0 = no shadow. Shadow Color is full control: ARGB alpha = overall intensity, RGB = color.
    /// Shadow Size also controls blur distance. ShadowTop="False" or ShadowBottom="False" leaves out the shadow along that edge.
    /// </summary>
    public class ShadowBorder : Border
    {
        /// <summary>
        /// Upper bound checked by ValidateShadowSize for both size and offset; a value outside
        /// 0..200 fails validation, and SetValue then throws.
        /// </summary>
        private const double MaxShadowSize = 200;
        /// <summary>
        /// How far the content clip is pushed past an edge that has no border and no rounding, so
        /// the child is never cut along that edge.
        /// </summary>
        private const double ShadowGeometryLimit = 1000;

        /// <summary>
        /// Default is black at alpha 0x40; AffectsRender makes any change repaint the shadow.
        /// </summary>
        public static readonly DependencyProperty ShadowColorProperty =
            DependencyProperty.RegisterAttached(
                Resources2.UiStrings.GB(),
                typeof(Color),
                typeof(ShadowBorder),
                new FrameworkPropertyMetadata(
                    Color.FromArgb(0x40, 0, 0, 0),
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static Color GetShadowColor(DependencyObject o) => (Color)o.GetValue(ShadowColorProperty);
        public static void SetShadowColor(DependencyObject o, Color value) => o.SetValue(ShadowColorProperty, value);

        /// <summary>0 = no shadow.</summary>
        public static readonly DependencyProperty ShadowSizeProperty =
            DependencyProperty.RegisterAttached(
                Resources2.UiStrings.Gb(),
                typeof(double),
                typeof(ShadowBorder),
                new FrameworkPropertyMetadata(
                    0d,
                    FrameworkPropertyMetadataOptions.AffectsRender),
                ValidateShadowSize);

        /// <summary>
        /// Because of ValidateShadowSize, the stored size is always finite and within 0..200.
        /// </summary>
        public static double GetShadowSize(DependencyObject o) => (double)o.GetValue(ShadowSizeProperty);
        public static void SetShadowSize(DependencyObject o, double value) => o.SetValue(ShadowSizeProperty, value);

        /// <summary>Moves the shadow vertically. Positive values move it downward.</summary>
        public static readonly DependencyProperty ShadowOffsetYProperty =
            DependencyProperty.RegisterAttached(
                Resources2.UiStrings.GC(),
                typeof(double),
                typeof(ShadowBorder),
                new FrameworkPropertyMetadata(
                    0d,
                    FrameworkPropertyMetadataOptions.AffectsRender),
                ValidateShadowSize);

        /// <summary>
        /// Uses the same validator as the size, so the stored offset is also always within 0..200.
        /// </summary>
        public static double GetShadowOffsetY(DependencyObject o) => (double)o.GetValue(ShadowOffsetYProperty);
        public static void SetShadowOffsetY(DependencyObject o, double value) => o.SetValue(ShadowOffsetYProperty, value);

        /// <summary>Draw the shadow segment along the top edge.</summary>
        public static readonly DependencyProperty ShadowTopProperty =
            DependencyProperty.RegisterAttached(
                Resources2.UiStrings.Gc(),
                typeof(bool),
                typeof(ShadowBorder),
                new FrameworkPropertyMetadata(
                    true,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static bool GetShadowTop(DependencyObject o) => (bool)o.GetValue(ShadowTopProperty);
        public static void SetShadowTop(DependencyObject o, bool value) => o.SetValue(ShadowTopProperty, value);

        /// <summary>Draw the shadow segment along the bottom edge.</summary>
        public static readonly DependencyProperty ShadowBottomProperty =
            DependencyProperty.RegisterAttached(
                Resources2.UiStrings.GD(),
                typeof(bool),
                typeof(ShadowBorder),
                new FrameworkPropertyMetadata(
                    true,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static bool GetShadowBottom(DependencyObject o) => (bool)o.GetValue(ShadowBottomProperty);
        public static void SetShadowBottom(DependencyObject o, bool value) => o.SetValue(ShadowBottomProperty, value);

        /// <summary>True clips this border's actual child to its rounded inner corners without clipping outside shadow.</summary>
        public static readonly DependencyProperty ClipChildToCornersProperty =
            DependencyProperty.Register(
                Resources2.UiStrings.Gd(),
                typeof(bool),
                typeof(ShadowBorder),
                new FrameworkPropertyMetadata(false,
                    FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// A plain property rather than an attached one; AffectsArrange makes a toggle re-run
        /// ArrangeOverride, which adds or removes the clip.
        /// </summary>
        public bool ClipChildToCorners
        {
            get => (bool)GetValue(ClipChildToCornersProperty);
            set => SetValue(ClipChildToCornersProperty, value);
        }

        /// <summary>
        /// Remembers the geometry this class assigned to child.Clip, so that only that clip is ever
        /// removed and a clip set elsewhere is left alone.
        /// </summary>
        private Geometry _contentClip;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // The clip is built during arrange, so a radius change must force a new arrange while
            // clipping is on, or the clip would keep the old corners.
            if (ReferenceEquals(e.Property, CornerRadiusProperty) && ClipChildToCorners)
                InvalidateArrange();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The base arrange places the child first, and the clip is then computed from the size
            // it returns.
            var arranged = base.ArrangeOverride(finalSize);
            try
            {
                if (Child is UIElement child)
                {
                    if (ClipChildToCorners)
                    {
                        var thickness = BorderThickness;
                        var padding = Padding;
                        // The rectangle is in the child's coordinates: the child sits inside
                        // thickness plus padding, so the area inside the border starts at minus
                        // the padding. Example: 200x100 arranged, thickness 1, padding 4 gives
                        // (-4,-4,198,98).
                        var outer = new Rect(
                            -padding.Left,
                            -padding.Top,
                            Math.Max(0, arranged.Width - thickness.Left - thickness.Right),
                            Math.Max(0, arranged.Height - thickness.Top - thickness.Bottom));
                        var outerRadius = CornerRadius;
                        // Each inner radius is the outer radius less the thicker of its two
                        // adjacent border sides, floored at 0. Example: TopLeft 8, left 1, top 2
                        // gives 6.
                        var innerRadius = new CornerRadius(
                            Math.Max(0, outerRadius.TopLeft - Math.Max(thickness.Left, thickness.Top)),
                            Math.Max(0, outerRadius.TopRight - Math.Max(thickness.Right, thickness.Top)),
                            Math.Max(0, outerRadius.BottomRight - Math.Max(thickness.Right, thickness.Bottom)),
                            Math.Max(0, outerRadius.BottomLeft - Math.Max(thickness.Left, thickness.Bottom)));

                        // For an edge without border or rounding, extend the clip far outward
                        // so the child is not cut along that edge.
                        if (thickness.Top == 0 && outerRadius.TopLeft == 0 && outerRadius.TopRight == 0)
                        {
                            // Moving Y up and growing Height by the same amount keeps the bottom
                            // edge where it was.
                            outer.Y -= ShadowGeometryLimit;
                            outer.Height += ShadowGeometryLimit;
                        }

                        if (thickness.Bottom == 0 && outerRadius.BottomLeft == 0 && outerRadius.BottomRight == 0)
                            outer.Height += ShadowGeometryLimit;

                        if (thickness.Left == 0 && outerRadius.TopLeft == 0 && outerRadius.BottomLeft == 0)
                        {
                            outer.X -= ShadowGeometryLimit;
                            outer.Width += ShadowGeometryLimit;
                        }

                        if (thickness.Right == 0 && outerRadius.TopRight == 0 && outerRadius.BottomRight == 0)
                            outer.Width += ShadowGeometryLimit;

                        // A fresh geometry is assigned on every arrange with clipping on, so
                        // _contentClip always matches what the child holds.
                        _contentClip = CreateCornerGeometry(outer, innerRadius);
                        child.Clip = _contentClip;
                    }
                    else if (_contentClip != null && ReferenceEquals(child.Clip, _contentClip))
                    {
                        // Reached only when clipping was turned off and the child still carries
                        // this class's clip.
                        child.Clip = null;
                        _contentClip = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // The arranged size is still returned below, so a failed clip never breaks layout.
                AppLogger.Warn(Resources2.UiStrings.GA() + AppLogger.Describe(ex));
            }

            return arranged;
        }

        private static bool ValidateShadowSize(object value)
        {
            // Rejects non-doubles, NaN, infinities, negatives and anything above MaxShadowSize.
            return value is double d
                && !double.IsNaN(d)
                && !double.IsInfinity(d)
                && d >= 0
                && d <= MaxShadowSize;
        }

        // Gaussian falloff, rescaled so it reaches zero at the full shadow distance.
        internal static double GaussianFalloff(double ratio)
        {
            if (ratio <= 0) return 1;
            if (ratio >= 1) return 0;
            // Subtracting exp(-4.5) and rescaling makes ratio 1 give exactly 0 rather than about
            // 0.011. Example: ratio 0.5 gives (0.3247 - 0.0111) / 0.9889 ≈ 0.317.
            double value = Math.Exp(-4.5 * ratio * ratio);
            double floor = Math.Exp(-4.5);
            return (value - floor) / (1 - floor);
        }

        private void PaintPictureFrameShadow(DrawingContext dc)
        {
            double shadowSize = GetShadowSize(this);
            var c = GetShadowColor(this);
            double width = RenderSize.Width;
            double height = RenderSize.Height;
            // Skipped when there is no size, the color is fully transparent, or nothing has been
            // laid out yet.
            if (shadowSize <= 0 || c.A == 0 || width <= 0 || height <= 0) return;

            bool shadowTop = GetShadowTop(this);
            bool shadowBottom = GetShadowBottom(this);
            double shadowOffsetDown = GetShadowOffsetY(this);
            var cr = CornerRadius;
            // The solid core (the hole) is inset by half the size, and rings spread outward by the
            // full size. The shadow therefore reaches half its size beyond the frame, already
            // faded at the frame edge. Example: size 10 gives a hole 5 in from each side; rings
            // run to 10 past it, which is 5 past the frame.
            double half = shadowSize / 2;

            double guard = 1;
            // With an edge turned off, the hole reaches well past that edge, so no ring curves
            // around it there.
            double holeTop = shadowTop ? shadowOffsetDown + half : -shadowSize - guard;
            double holeBottom = shadowBottom
                ? height + shadowOffsetDown - half
                : height + shadowSize + guard;
            // Caps the horizontal inset at half the width, so a narrow border gets a hole of zero
            // width rather than an inverted one. Example: width 6 with size 10 gives left 3 and
            // right 3.
            double horizontalMargin = Math.Min(half, width / 2);
            double holeLeft = horizontalMargin;
            double holeRight = Math.Max(width - half, horizontalMargin);
            // A large offset or a short border can cross the vertical insets; collapsing both to
            // their midpoint leaves a zero-height hole instead of letting Rect reorder the points
            // into a box.
            if (holeBottom < holeTop)
            {
                holeTop = holeBottom = (holeTop + holeBottom) / 2;
            }

            var hole = new Rect(
                new System.Windows.Point(holeLeft, holeTop),
                new System.Windows.Point(holeRight, holeBottom));
            // SubtractRadius adds its delta, so a negative half shrinks the corners to match the
            // inset hole.
            var holeRadius = SubtractRadius(cr, -half);

            // For an edge that is turned off, the clip stops exactly at the frame edge, which cuts
            // away any shadow there. The guard adds one unit so the outermost ring is not shaved.
            double limitTop = shadowTop ? Math.Min(0, holeTop - shadowSize) - guard : 0;
            double limitBottom = shadowBottom ? Math.Max(height, holeBottom + shadowSize) + guard : height;
            var outer = new Rect(-shadowSize - guard, limitTop, width + 2 * shadowSize + 2 * guard, Math.Max(0, limitBottom - limitTop));
            var frame = CreateCornerGeometry(new Rect(0, 0, width, height), cr);
            // Excluding the frame's rounded area keeps the shadow from showing through a
            // transparent or semi-transparent background.
            var clip = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(outer), frame);
            clip.Freeze();

            dc.PushClip(clip);
            try
            {
                var coreBrush = new SolidColorBrush(c);
                coreBrush.Freeze();
                // The core lies within the excluded frame area except where a positive offset
                // pushes its bottom past the frame.
                dc.DrawGeometry(coreBrush, null, CreateCornerGeometry(hole, holeRadius));

                // Gives one ring per unit of size, with at least one, so step is at most 1.
                // Example: size 2.5 gives 3 rings with step ≈ 0.833.
                int rings = Math.Max(1, (int)Math.Ceiling(shadowSize));
                double step = shadowSize / rings;
                for (int i = 0; i < rings; i++)
                {
                    // Each pen is step wide and centered at (i + 0.5) * step from the hole edge,
                    // so the rings tile 0..shadowSize without gaps or overlap.
                    double width2 = (i + 0.5) * step;
                    double alpha = c.A * GaussianFalloff((i + 0.5) / rings);
                    // Rings whose alpha would round to 0 are skipped.
                    if (alpha < 0.5) continue;
                    var ringBrush = new SolidColorBrush(Color.FromArgb(
                        (byte)Math.Round(alpha), c.R, c.G, c.B));
                    ringBrush.Freeze();
                    var ringPen = new Pen(ringBrush, step);
                    ringPen.Freeze();

                    // Inflating the hole and growing its radii by the same distance keeps each
                    // ring's corners concentric with the hole.
                    dc.DrawGeometry(null, ringPen, CreateCornerGeometry(Rect.Inflate(hole, width2, width2), SubtractRadius(holeRadius, width2)));
                }
            }
            finally
            {
                dc.Pop();
            }
        }

        /// <summary>
        /// Adds delta to every corner and floors at 0; a negative delta shrinks the radii.
        /// </summary>
        private static CornerRadius SubtractRadius(CornerRadius value, double delta)
        {
            return new CornerRadius(
                Math.Max(0, value.TopLeft + delta),
                Math.Max(0, value.TopRight + delta),
                Math.Max(0, value.BottomRight + delta),
                Math.Max(0, value.BottomLeft + delta));
        }

        /// <summary>
        /// Radii are clamped to half the shorter side, so opposite arcs never overlap. The path
        /// runs clockwise from the end of the top-left arc, with a side line followed by an arc at
        /// each corner, and it is closed and filled. Freezing makes the result shareable. Example:
        /// a 100x40 rect with radius 30 gets radius 20.
        /// </summary>
        internal static Geometry CreateCornerGeometry(Rect rect, CornerRadius radius)
        {
            double tl = Clamp(radius.TopLeft, ref rect);
            double tr = Clamp(radius.TopRight, ref rect);
            double br = Clamp(radius.BottomRight, ref rect);
            double bl = Clamp(radius.BottomLeft, ref rect);

            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(new System.Windows.Point(rect.Left + tl, rect.Top), true, true);
                context.LineTo(new System.Windows.Point(rect.Right - tr, rect.Top), true, false);
                // A corner with radius 0 skips its arc and stays a sharp point.
                if (tr > 0) context.ArcTo(new System.Windows.Point(rect.Right, rect.Top + tr), new System.Windows.Size(tr, tr), 0, false, System.Windows.Media.SweepDirection.Clockwise, true, false);
                context.LineTo(new System.Windows.Point(rect.Right, rect.Bottom - br), true, false);
                if (br > 0) context.ArcTo(new System.Windows.Point(rect.Right - br, rect.Bottom), new System.Windows.Size(br, br), 0, false, System.Windows.Media.SweepDirection.Clockwise, true, false);
                context.LineTo(new System.Windows.Point(rect.Left + bl, rect.Bottom), true, false);
                if (bl > 0) context.ArcTo(new System.Windows.Point(rect.Left, rect.Bottom - bl), new System.Windows.Size(bl, bl), 0, false, System.Windows.Media.SweepDirection.Clockwise, true, false);
                context.LineTo(new System.Windows.Point(rect.Left, rect.Top + tl), true, false);
                if (tl > 0) context.ArcTo(new System.Windows.Point(rect.Left + tl, rect.Top), new System.Windows.Size(tl, tl), 0, false, System.Windows.Media.SweepDirection.Clockwise, true, false);
            }
            geometry.Freeze();
            return geometry;
        }

        private static double Clamp(double value, ref System.Windows.Rect rect)
        {
            // The rect is passed by ref but never changed; only its shorter side sets the bound.
            return Math.Max(0, Math.Min(value, Math.Min(rect.Width, rect.Height) / 2));
        }

        protected override System.Windows.Media.HitTestResult HitTestCore(System.Windows.Media.PointHitTestParameters hitTestParameters)
        {
            // Only the border's own bounds take hits, not the shadow drawn around it.
            var outer = new Rect(RenderSize);
            return outer.Contains(hitTestParameters.HitPoint) ? base.HitTestCore(hitTestParameters) : null;
        }

        /// <summary>
        /// Any overlap with the frame rectangle passes to the base test; IntersectionDetail.Empty
        /// means no overlap, so the shadow area never reports a hit.
        /// </summary>
        protected override System.Windows.Media.GeometryHitTestResult HitTestCore(System.Windows.Media.GeometryHitTestParameters hitTestParameters)
        {
            var outer = new RectangleGeometry(new Rect(RenderSize));
            return outer.FillContainsWithDetail(hitTestParameters.HitGeometry) == IntersectionDetail.Empty
                ? null
                : base.HitTestCore(hitTestParameters);
        }

        protected override void OnRender(DrawingContext dc)
        {
            try
            {
                // The shadow is painted before the base, so the border's background and brush draw
                // over it. A painting failure is logged, and the base still renders.
                PaintPictureFrameShadow(dc);
            }
            catch (Exception ex)
            {
                AppLogger.Warn(Resources2.UiStrings.Ga() + AppLogger.Describe(ex));
            }

            base.OnRender(dc);
        }
    }
}
