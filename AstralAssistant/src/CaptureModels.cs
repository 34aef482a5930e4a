/*
 * Holds capture data: screen rectangles and OCR words, each with a position and size.
 */
namespace AstralAssistant;

/// <summary>Normalized 0..1 screen rectangle.</summary>
public sealed record CaptureRegion(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Requires finite coordinates, a minimum size, and a right and bottom edge that may exceed 1
    /// by no more than 0.001.
    /// </summary>
    public bool Valid => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Width) && double.IsFinite(Height) && X>=0 && Y>=0 && Width>=.08 && Height>=.04 && X+Width<=1.001 && Y+Height<=1.001;
}

public sealed record OcrWord(string Text,double X,double Y,double Width,double Height);
