/*
 * Immutable value describing one icon path step: a verb plus up to three coordinate points.
 */
namespace CymeLio.Presentation.Design;

public readonly record struct IconSegment(
    IconPathVerb Verb,
    float X = 0, float Y = 0,
    float X2 = 0, float Y2 = 0,
    float X3 = 0, float Y3 = 0);
