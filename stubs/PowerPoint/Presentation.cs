// Stand-in for PowerPoint's presentation object model (PowerPoint is a host program these machines
// lack): just the members that AutomaticAnimationPolicy.Apply calls through dynamic, 1-based as in Office.
namespace Microsoft.Office.Interop.PowerPoint;

public class OneBasedCollection<T>
{
    public List<T> Items { get; } = [];
    public int Count => Items.Count;
    public T this[int index] => Items[index - 1];
}

public class Presentation
{
    public OneBasedCollection<Slide> Slides { get; } = new();
}

public class Slide
{
    public TimeLine TimeLine { get; } = new();
}

public class TimeLine
{
    public Sequence MainSequence { get; } = new();
    public OneBasedCollection<Sequence> InteractiveSequences { get; } = new();
}

public class Sequence : OneBasedCollection<Effect>
{
    public Effect Add(int triggerType, float triggerDelayTime = 0)
    {
        var effect = new Effect(this) { Timing = { TriggerType = triggerType, TriggerDelayTime = triggerDelayTime } };
        Items.Add(effect);
        return effect;
    }

    // Takes object: AutomaticAnimationPolicy passes the effect typed as object, and the runtime binder
    // matches that static type (COM binds it late, through IDispatch).
    public Effect Clone(object effect, int index)
    {
        var timing = ((Effect)effect).Timing;
        // Copies timing only and throws on index -1, where PowerPoint copies the whole effect and
        // appends it.
        var copy = new Effect(this) { Timing = { TriggerType = timing.TriggerType, TriggerDelayTime = timing.TriggerDelayTime } };
        Items.Insert(index - 1, copy);
        return copy;
    }
}

public class Effect(Sequence sequence)
{
    public Timing Timing { get; } = new();

    public void Delete() => sequence.Items.Remove(this);
}

public class Timing
{
    public int TriggerType { get; set; }
    public float TriggerDelayTime { get; set; }
}
