/*
 * Turns a menu identifier into a small line icon by calling circle, line, rounded-rectangle and
 * path methods on the supplied IIconCanvas. The class keeps no state, so each call emits a fixed
 * sequence of shapes for the chosen MenuId. Every coordinate lies between 0 and 22, and most
 * figures are laid out around the point (12,12). Menu values without a case of their own share the
 * default figure.
 */
using CymeLio.Core.Navigation;

namespace CymeLio.Presentation.Design;

public static class FluentIconDrawing
{
    public static void Draw(MenuId kind, IIconCanvas canvas)
    {
        switch (kind)
        {
            case MenuId.Attendance:
                // An outer ring of radius 9 with three dots of radius 1 scattered inside it.
                canvas.Circle(12, 12, 9);
                canvas.Circle(9, 8, 1);
                canvas.Circle(16, 11, 1);
                canvas.Circle(10, 16, 1);
                break;
            case MenuId.Parts:
                canvas.Circle(12, 12, 4);
                // Eight spokes 45 degrees (π/4) apart around a hub of radius 4, each running from
                // radius 7 to radius 10; for index 2 the angle is π/2, so the spoke goes from
                // (12,19) to (12,22), up to float rounding.
                for (var index = 0; index < 8; index++)
                {
                    var angle = index * Math.PI / 4;
                    canvas.Line(
                        12 + (float)Math.Cos(angle) * 7,
                        12 + (float)Math.Sin(angle) * 7,
                        12 + (float)Math.Cos(angle) * 10,
                        12 + (float)Math.Sin(angle) * 10);
                }

                break;
            case MenuId.ProductLots:
                // The last curve ends at (17,3), the same point the Move starts from, so Close
                // joins the outline without a visible gap.
                canvas.Path(
                    new IconSegment(IconPathVerb.Move, 17, 3),
                    new IconSegment(IconPathVerb.Curve, 4, 0, 1, 18, 12, 21),
                    new IconSegment(IconPathVerb.Curve, 17, 22, 21, 17, 21, 14),
                    new IconSegment(IconPathVerb.Curve, 11, 18, 9, 7, 17, 3),
                    new IconSegment(IconPathVerb.Close));
                break;
            case MenuId.Workers:
            // WorkerEdit falls through to the Workers case and gets the same icon.
            case MenuId.WorkerEdit:
                canvas.Circle(6, 17, 3);
                canvas.Circle(6, 7, 3);
                canvas.Line(8, 9, 21, 20);
                canvas.Line(8, 15, 21, 4);
                break;
            case MenuId.Groups:
                canvas.Line(3, 5, 21, 5);
                canvas.Line(3, 5, 9, 13);
                canvas.Line(21, 5, 15, 13);
                canvas.Line(9, 13, 15, 13);
                canvas.Line(10, 16, 9, 19);
                canvas.Line(14, 16, 15, 19);
                canvas.Line(12, 18, 12, 21);
                break;
            case MenuId.Sorting:
                canvas.RoundedRectangle(9, 3, 6, 10, 2);
                canvas.RoundedRectangle(4, 14, 16, 6, 2);
                canvas.Line(3, 22, 21, 22);
                break;
            case MenuId.Cutting:
                // Six points trace a closed hexagon. The three lines after it run from the two
                // upper side corners (2,7) and (22,7) and from the bottom vertex (12,22) to meet
                // at the centre (12,12).
                canvas.Path(
                    new IconSegment(IconPathVerb.Move, 12, 2),
                    new IconSegment(IconPathVerb.Line, 22, 7),
                    new IconSegment(IconPathVerb.Line, 22, 17),
                    new IconSegment(IconPathVerb.Line, 12, 22),
                    new IconSegment(IconPathVerb.Line, 2, 17),
                    new IconSegment(IconPathVerb.Line, 2, 7),
                    new IconSegment(IconPathVerb.Close));
                canvas.Line(2, 7, 12, 12);
                canvas.Line(22, 7, 12, 12);
                canvas.Line(12, 12, 12, 22);
                break;
            case MenuId.Reports:
                // Two axis lines form an L, and three bars stand on it with rising heights of 6,
                // 10 and 14.
                canvas.Line(3, 3, 3, 21);
                canvas.Line(3, 21, 22, 21);
                canvas.RoundedRectangle(6, 12, 3, 6, 1);
                canvas.RoundedRectangle(12, 8, 3, 10, 1);
                canvas.RoundedRectangle(18, 4, 3, 14, 1);
                break;
            case MenuId.Packing:
                // The nested loops pass the outer value as the first argument and the inner value
                // as the second, so the offsets 3 and 14 produce a two-by-two grid of four equal
                // tiles.
                foreach (var row in new float[] { 3, 14 })
                    foreach (var column in new float[] { 3, 14 })
                        canvas.RoundedRectangle(row, column, 7, 7, 1.5f);
                break;
            case MenuId.Machines:
                canvas.RoundedRectangle(3, 8, 18, 12, 2);
                canvas.Circle(9, 14, 3);
                canvas.Line(15, 12, 18, 12);
                canvas.Line(15, 16, 18, 16);
                canvas.Line(7, 4, 17, 4);
                canvas.Line(12, 4, 12, 8);
                break;
            case MenuId.Attendances:
                canvas.RoundedRectangle(3, 3, 18, 18, 2);
                // Five vertical strokes at uneven x positions, each from y 7 to y 17, sit inside a
                // square frame.
                foreach (var position in new float[] { 6, 9, 11, 15, 18 })
                    canvas.Line(position, 7, position, 17);
                break;
            case MenuId.Users:
                canvas.Circle(8, 7, 3);
                canvas.Circle(17, 8, 2.5f);
                canvas.RoundedRectangle(2, 13, 12, 8, 3);
                canvas.RoundedRectangle(16, 14, 6, 7, 2);
                break;
            case MenuId.Settings:
                canvas.Circle(12, 12, 9);
                canvas.Line(10, 8, 10, 16);
                canvas.Line(15, 8, 15, 16);
                break;
            case MenuId.Admin:
                canvas.Circle(9, 7, 4);
                canvas.RoundedRectangle(2, 14, 13, 8, 4);
                canvas.Circle(19, 15, 2);
                canvas.Line(19, 17, 19, 22);
                canvas.Line(19, 20, 22, 20);
                break;
            // Any MenuId without a case above, for example Home if the enum has one, gets this
            // head-over-shoulders figure.
            default:
                canvas.Circle(12, 7, 4);
                canvas.RoundedRectangle(4, 14, 16, 8, 4);
                break;
        }
    }
}
