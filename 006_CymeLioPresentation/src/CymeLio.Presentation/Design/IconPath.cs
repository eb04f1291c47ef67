/*
 * Defines a drawing surface for icons: simple shapes plus paths built from segments.
 */
namespace CymeLio.Presentation.Design;

public interface IIconCanvas
{
    void Circle(float x, float y, float radius);

    void Line(float x1, float y1, float x2, float y2);

    void RoundedRectangle(float x, float y, float width, float height, float radius);

    void Path(params IconSegment[] segments);
}

/// <summary>
/// Cubic shares Curve's value, so both names compare equal and are interchangeable.
/// </summary>
public enum IconPathVerb { Move, Line, Curve, Close, Cubic = Curve }
