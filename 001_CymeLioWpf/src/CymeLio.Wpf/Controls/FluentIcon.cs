/*
 * Draws a stroked outline icon picked by a menu identifier, scaled from a 24-unit design grid to
 * the element's actual size. OnRender resolves a brush, builds one round-capped pen and pushes a
 * scale transform. It then draws two kinds itself and hands every other kind to
 * FluentIconDrawing.Draw through an adapter canvas. The adapter turns IIconCanvas calls into
 * unfilled DrawingContext shapes that all use that pen.
 */
using System.Windows;
using System.Windows.Media;
using CymeLio.Core.Navigation;
using CymeLio.Presentation.Design;

namespace CymeLio.Wpf.Controls;

public sealed class FluentIcon : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes any change to Kind run OnRender again.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty
        .Register(nameof(Kind), typeof(MenuId), typeof(FluentIcon),
            new FrameworkPropertyMetadata(MenuId.Dashboard, FrameworkPropertyMetadataOptions.AffectsRender));

    public MenuId Kind
    {
        get => (MenuId)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public FluentIcon()
    {
        // At the default 28 by 28, the scale in OnRender is 28/24, about 1.17.
        Width = 28;
        Height = 28;
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        // Falls back to a fixed hex colour when no "Blue" brush resource is found.
        var brush = TryFindResource("Blue") as Brush ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB"));
        var pen = new Pen(brush, 1.6f) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        // Example: with ActualWidth 28, grid point (24,24) lands at (28,28). The pen's 1.6 width
        // scales with it to about 1.87.
        drawing.PushTransform(new ScaleTransform(ActualWidth / 24, ActualHeight / 24));
        var canvas = new WpfIconCanvas(drawing, pen);
        switch (Kind)
        {
            case MenuId.Reports or MenuId.Reports:
                canvas.RoundedRectangle(5, 3, 15, 18, 2); canvas.Line(8, 8, 17, 8); canvas.Line(8, 12, 17, 12);
                canvas.Line(1, 17, 10, 17); canvas.Line(7, 14, 10, 17); canvas.Line(7, 20, 10, 17);
                break;
            case MenuId.AccountingPayroll or MenuId.AccountingPayroll:
                canvas.RoundedRectangle(4, 3, 16, 18, 2); canvas.Line(8, 7, 16, 7);
                canvas.Line(7, 13, 11, 17); canvas.Line(11, 17, 17, 10);
                break;
            default:
                FluentIconDrawing.Draw(Kind, canvas);
                break;
        }
        // Matches the PushTransform above so the scale does not carry over to later drawing.
        drawing.Pop();
    }

    sealed class WpfIconCanvas(DrawingContext drawing, Pen pen) : IIconCanvas
    {
        /// <summary>
        /// The null brush draws an outline with no fill.
        /// </summary>
        public void Circle(float x, float y, float radius) => drawing.DrawEllipse(null, pen, new Point(x, y), radius, radius);
        public void Line(float x1, float y1, float x2, float y2) => drawing.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));
        public void RoundedRectangle(float x, float y, float width, float height, float radius) => drawing.DrawRoundedRectangle(null, pen, new Rect(x, y, width, height), radius, radius);
        public void Path(params IconSegment[] segments)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                foreach (var segment in segments)
                {
                    switch (segment.Verb)
                    {
                        // Closing is decided by the last segment of the whole array, so all
                        // figures in one call share it. Close segments draw nothing themselves.
                        case IconPathVerb.Move: context.BeginFigure(new Point(segment.X, segment.Y), false, segments[^1].Verb == IconPathVerb.Close); break;
                        case IconPathVerb.Line: context.LineTo(new Point(segment.X, segment.Y), true, false); break;
                        case IconPathVerb.Cubic: context.BezierTo(new Point(segment.X, segment.Y), new Point(segment.X2, segment.Y2), new Point(segment.X3, segment.Y3), true, false); break;
                    }
                }
            }
            // The geometry is complete only after the using block disposes the context.
            drawing.DrawGeometry(null, pen, geometry);
        }
    }
}
