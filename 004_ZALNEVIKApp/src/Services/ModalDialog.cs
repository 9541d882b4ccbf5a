using System.Windows;

namespace ZALNEVIK.App.Services;

/// <summary>
/// Shows a window as a modal dialog and closes it with a result; closing through here works
/// whether or not the window was shown modally.
/// </summary>
public static class ModalDialog
{
    private static readonly HashSet<Window> Shown = [];

    public static bool? Show(Window dialog)
    {
        Shown.Add(dialog);
        try { return dialog.ShowDialog(); }
        finally { Shown.Remove(dialog); }
    }

    public static void Close(Window dialog, bool? result)
    {
        // DialogResult may only be set on a window shown modally; setting it closes the window.
        if (result is not null && Shown.Contains(dialog)) dialog.DialogResult = result;
        else dialog.Close();
    }
}
