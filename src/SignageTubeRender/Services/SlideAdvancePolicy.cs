namespace SignageTubeRender.Services;

public static class SlideAdvancePolicy
{
    // MsoTriState as a slide's SlideShowTransition reports it.
    const int MsoTrue = -1;

    /// <summary>
    /// True for a visible slide that only advances on click; a hidden slide and one that
    /// already advances on time keep their settings.
    /// </summary>
    public static bool NeedsTimedAdvance(int hidden, int advanceOnClick, int advanceOnTime)
    {
        return hidden != MsoTrue && advanceOnClick == MsoTrue && advanceOnTime != MsoTrue;
    }
}
