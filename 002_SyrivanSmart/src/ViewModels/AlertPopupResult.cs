namespace Syrivan.Smart.ViewModels
{
    public enum AlertPopupResult
    {
        Cancel,
        // The "No" button is the cancel button, so No and Cancel are one answer.
        No = Cancel,
        Accept,
        AcceptChecked
    }
}
