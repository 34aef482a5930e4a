/*
 * Confirms an OCR reading before it is applied: a candidate signature counts only when the same
 * non-empty signature is seen twice in a row. A different or empty signature starts over.
 */
namespace AstralAssistant;

public sealed class RecognitionStability
{
    private string last = "";

    public bool Observe(string signature)
    {
        var stable = signature.Length > 0 && signature == last;
        last = signature;
        return stable;
    }
}
