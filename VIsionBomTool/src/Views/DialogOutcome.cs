/*
 * Two enums: the result a dialog ends with, and its severity.
 */
namespace VIsionBomTool.Views
{
    public enum DialogOutcome
    {
        Ok,
        Yes,
        No,
        Cancel
    }

    public enum DialogSeverity
    {
        Info,
        Success,
        Warning,
        Error,
        Danger
    }
}
