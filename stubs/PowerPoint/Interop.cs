// Stand-in for PowerPoint's interop assembly (Microsoft.Office.Interop.PowerPoint), which no registry
// here serves: only the enum members that RenderService names, at PowerPoint's documented values.
namespace Microsoft.Office.Interop.PowerPoint;

public enum PpAlertLevel
{
    ppAlertsNone = 1
}

public enum PpMediaTaskStatus
{
    ppMediaTaskStatusDone = 3,
    ppMediaTaskStatusFailed = 4
}
