namespace Brateria.Enterprise.Activities.Redaction.Engines;

/// <summary>Represents a single piece of text within a text object.</summary>
/// <param name="Text">The text content of the fragment.</param>
/// <param name="Rect">The bounding rectangle of the fragment in PDF coordinate space.</param>
/// <param name="Mcid">The marked content ID of the fragment.</param>
internal sealed record TextObjectFragment(string Text, foxit.common.fxcrt.RectF Rect, int Mcid);
