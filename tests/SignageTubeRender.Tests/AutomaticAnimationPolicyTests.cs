using Microsoft.Office.Interop.PowerPoint;
using SignageTubePowerPoint;

namespace SignageTubeRender.Tests;

public class AutomaticAnimationPolicyTests
{
    /// <summary>
    /// A trigger type that the policy must leave unchanged.
    /// </summary>
    const int WithPrevious = 2;

    [Fact]
    public void ClickTriggersBecomeAfterPreviousAndInteractiveEffectsJoinTheMainSequence()
    {
        var presentation = new Presentation();
        var slide = new Slide();
        var automaticOnly = new Slide();
        presentation.Slides.Items.AddRange([slide, automaticOnly]);
        var main = slide.TimeLine.MainSequence;
        main.Add(AutomaticAnimationPolicy.OnPageClick, 1.5f);
        main.Add(AutomaticAnimationPolicy.OnShapeClick);
        main.Add(WithPrevious, 0.25f);
        var interactive = new Sequence();
        interactive.Add(AutomaticAnimationPolicy.OnShapeClick, 0.75f);
        slide.TimeLine.InteractiveSequences.Items.Add(interactive);
        var withoutClicks = new Sequence();
        withoutClicks.Add(WithPrevious);
        automaticOnly.TimeLine.InteractiveSequences.Items.Add(withoutClicks);

        var changed = AutomaticAnimationPolicy.Apply(presentation);

        // Three changes: the two click effects in the main sequence plus the moved interactive
        // effect. The WithPrevious effects count for nothing.
        Assert.Equal(3, changed);
        Assert.Equal(
            [(AutomaticAnimationPolicy.AfterPrevious, 1.5f), (AutomaticAnimationPolicy.AfterPrevious, 0f), (WithPrevious, 0.25f), (AutomaticAnimationPolicy.AfterPrevious, 0.75f)],
            main.Items.Select(effect => (effect.Timing.TriggerType, effect.Timing.TriggerDelayTime)));
        Assert.Equal(0, interactive.Count);
        // A sequence with no click trigger stays interactive, and its slide's main sequence gains
        // nothing.
        Assert.Equal(1, withoutClicks.Count);
        Assert.Equal(0, automaticOnly.TimeLine.MainSequence.Count);
    }
}
