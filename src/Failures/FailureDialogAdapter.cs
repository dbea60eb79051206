/*
 * Returns a fixed answer for a Revit task dialog, but only when the dialog id, Revit year and
 * operation context all match one of two known combinations. Every other combination gives null,
 * which FailurePolicy.EvaluateDialog turns into a stop that requires the user.
 */
namespace RvtMcp.Failures;

/// <summary>
/// Version-specific results for Revit task dialogs, each selected by both
/// Revit year and operation context.
/// </summary>
public sealed class FailureDialogAdapter
{
    public string DialogId { get; internal set; }
    public string OperationContext { get; internal set; }
    public string ButtonSemantic { get; internal set; }
    public int Result { get; internal set; }
    public string EventType { get; internal set; } = "TaskDialog";
}

public static class FailureDialogAdapters
{
    public static FailureDialogAdapter Get(string dialogId, int revitYear, string operationContext)
    {
        if ((revitYear == 2022 || revitYear == 2027)
            && dialogId == "TaskDialog_Unresolved_References"
            && operationContext == "open:ignore_unresolved_references")
        {
            return new FailureDialogAdapter
            {
                DialogId = dialogId,
                OperationContext = operationContext,
                ButtonSemantic = "Ignore unresolved references for this open",
                Result = 1002
            };
        }
        if ((revitYear == 2022 || revitYear == 2027)
            && dialogId == "TaskDialog_Views_Related_To_Analytical_Changed"
            && operationContext == "open:acknowledge_analytical_changes")
        {
            return new FailureDialogAdapter
            {
                DialogId = dialogId,
                OperationContext = operationContext,
                ButtonSemantic = "Acknowledge analytical view changes",
                Result = 2
            };
        }
        // An unsupported dialog is reported by returning null, not by throwing, so callers must
        // check for null.
        return null;
    }
}
