/*
 * Rewrites each slide's animations in a PowerPoint presentation, reached by COM late binding, so
 * that they play without clicks. Apply walks the slides in order. For each slide it first turns
 * click-triggered effects in the main sequence into after-previous effects. It then clones each
 * interactive sequence that holds a click trigger onto the end of the main sequence, converts the
 * clones and deletes the originals. The COM objects it fetches are released in finally blocks, and
 * the returned total counts the triggers that were switched.
 */
namespace SignageTubePowerPoint;

public static class AutomaticAnimationPolicy
{
    /// <summary>
    /// These are values of PowerPoint's animation trigger type enumeration.
    /// </summary>
    public const int OnPageClick = 1;
    public const int AfterPrevious = 3;
    public const int OnShapeClick = 4;

    /// <summary>
    /// Returns true only for 1 and 4, so an effect already set to 3 (after previous) is left as it
    /// is.
    /// </summary>
    public static bool RequiresInput(int trigger)
    {
        return trigger is OnPageClick or OnShapeClick;
    }

    public static int Apply(dynamic presentation)
    {
        object? slides = null;
        var changed = 0;

        try
        {
            slides = presentation.Slides;
            var slideCount = (int)((dynamic)slides).Count;

            // PowerPoint collections are indexed from 1.
            for (var index = 1; index <= slideCount; index++)
            {
                object? slide = null;
                object? timing = null;
                object? main = null;
                object? interactive = null;
                var clickGroups = new List<object>();

                try
                {
                    slide = ((dynamic)slides)[index];
                    timing = ((dynamic)slide).TimeLine;
                    main = ((dynamic)timing).MainSequence;
                    interactive = ((dynamic)timing).InteractiveSequences;

                    var groupCount = (int)((dynamic)interactive).Count;

                    // All groups are gathered before anything changes, so the loop below does not
                    // read this collection while effects are moved out of it.
                    for (var groupIndex = 1; groupIndex <= groupCount; groupIndex++)
                        clickGroups.Add(((dynamic)interactive)[groupIndex]);

                    // Existing main effects are converted before the clones are appended, so each
                    // clone is counted once, in AppendClickGroup.
                    changed += NormalizeMainSequence(main!);

                    foreach (var group in clickGroups)
                        changed += AppendClickGroup(main!, group);
                }
                catch (Exception error)
                {
                    // Wraps the error with the slide number; the finally block still releases this
                    // slide's objects.
                    throw new InvalidOperationException(
                        $"Could not prepare unattended animations on slide {index}.", error);
                }
                finally
                {
                    foreach (var group in clickGroups)
                        Release(group);

                    Release(interactive);
                    Release(main);
                    Release(timing);
                    Release(slide);
                }
            }

            return changed;
        }
        finally
        {
            Release(slides);
        }
    }

    static int NormalizeMainSequence(object sequence)
    {
        var effects = SnapshotEffects(sequence);

        try
        {
            var changed = 0;

            foreach (var effect in effects)
            {
                if (NormalizeTrigger(effect))
                    changed++;
            }

            return changed;
        }
        finally
        {
            foreach (var effect in effects)
                Release(effect);
        }
    }

    static int AppendClickGroup(object main, object group)
    {
        var effects = SnapshotEffects(group);

        try
        {
            // A group with no click-triggered effect stays where it is and adds nothing to the
            // count.
            if (!effects.Any(HasClickTrigger))
                return 0;

            var changed = 0;

            foreach (var effect in effects)
            {
                object? clone = null;

                try
                {
                    // Count + 1 appends at the end. For example, a main sequence of 5 effects
                    // receives the clone at 6, and the check after the clone expects Count to be
                    // 6.
                    var index = (int)((dynamic)main).Count + 1;
                    clone = ((dynamic)main).Clone(effect, index);

                    if (NormalizeTrigger(clone!))
                        changed++;

                    if ((int)((dynamic)main).Count != index)
                        throw new InvalidOperationException(
                            "Office did not append the interactive effect to the main animation sequence.");
                }
                finally
                {
                    Release(clone);
                }
            }

            // Originals are deleted only after every clone has succeeded, working back to front.
            for (var index = effects.Count - 1; index >= 0; index--)
                ((dynamic)effects[index]).Delete();

            return changed;
        }
        finally
        {
            foreach (var effect in effects)
                Release(effect);
        }
    }

    /// <summary>
    /// Copies the effect references first, so later inserts and deletes cannot shift the iteration.
    /// On failure it releases what was already fetched; on success the caller owns and releases the
    /// list.
    /// </summary>
    static List<object> SnapshotEffects(object sequence)
    {
        var effects = new List<object>();

        try
        {
            var effectCount = (int)((dynamic)sequence).Count;

            for (var effectIndex = 1; effectIndex <= effectCount; effectIndex++)
                effects.Add(((dynamic)sequence)[effectIndex]);

            return effects;
        }
        catch
        {
            foreach (var effect in effects)
                Release(effect);

            throw;
        }
    }

    static bool HasClickTrigger(object effect)
    {
        object? timing = null;

        try
        {
            timing = ((dynamic)effect).Timing;
            return RequiresInput((int)((dynamic)timing).TriggerType);
        }
        finally
        {
            Release(timing);
        }
    }

    static bool NormalizeTrigger(object effect)
    {
        object? initialTiming = null;

        try
        {
            initialTiming = ((dynamic)effect).Timing;
            dynamic timing = initialTiming!;

            if (!RequiresInput((int)timing.TriggerType))
                return false;

            // The delay is read before the trigger type changes, because that change can reset it.
            // The delay is then restored and both values are checked.
            var delay = (float)timing.TriggerDelayTime;
            timing.TriggerType = AfterPrevious;

            if ((float)timing.TriggerDelayTime != delay)
                timing.TriggerDelayTime = delay;

            if ((int)timing.TriggerType != AfterPrevious ||
                (float)timing.TriggerDelayTime != delay)
            {
                throw new InvalidOperationException(
                    "Office did not retain the automatic trigger and authored delay.");
            }

            return true;
        }
        finally
        {
            Release(initialTiming);
        }
    }

    /// <summary>
    /// Null and non-COM values are ignored.
    /// </summary>
    static void Release(object? value)
    {
        if (value is not null && System.Runtime.InteropServices.Marshal.IsComObject(value))
            System.Runtime.InteropServices.Marshal.ReleaseComObject(value);
    }
}
