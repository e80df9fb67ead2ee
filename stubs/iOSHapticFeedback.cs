// Stand-in for the device's haptic feedback plug-in, which is not rebuilt: it counts each
// feedback by type instead of vibrating (ticks come several times a second, so they are not
// logged).
using System.Collections.Generic;

public class iOSHapticFeedback
{
    public enum iOSFeedbackType
    {
        SelectionChange,
        ImpactLight,
        ImpactMedium,
        ImpactHeavy,
        Success,
        Warning,
        Failure
    }

    public static iOSHapticFeedback Instance { get; } = new iOSHapticFeedback();

    public readonly Dictionary<iOSFeedbackType, int> Counts = new Dictionary<iOSFeedbackType, int>();

    public void Trigger(iOSFeedbackType feedbackType)
    {
        Counts.TryGetValue(feedbackType, out var count);
        Counts[feedbackType] = count + 1;
    }
}
