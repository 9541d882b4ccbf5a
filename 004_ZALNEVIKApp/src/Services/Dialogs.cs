/*
 * Implements IDialogs with the app's own windows and the Win32 file and folder dialogs, each shown
 * modally over the active window. Every prompt and picker returns null when cancelled, except
 * OpenFiles, which returns an empty array.
 */
using System.IO;
using System.Linq;
using System.Windows;
using ZALNEVIK.App.ViewModels;
using ZALNEVIK.App.Views;
using Microsoft.Win32;

namespace ZALNEVIK.App.Services;

public sealed class Dialogs : IDialogs
{
    /// <summary>
    /// The owner is the first active window, falling back to the main window, or null when there is
    /// no application.
    /// </summary>
    private static Window? Owner => Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;

    public string? Prompt(string title, string label, string initial = "", bool multiline = false)
    {
        var dialog = new InputDialog(title, label, initial, multiline) { Owner = Owner };
        // Only a true dialog result counts as accepted, and the value is read after the dialog
        // closes.
        return ModalDialog.Show(dialog) == true ? dialog.Value : null;
    }

    public bool Confirm(string title, string message) => MessageDialog.Show(Owner, message, title, MessageKind.Question);

    public void Info(string title, string message) => MessageDialog.Show(Owner, message, title, MessageKind.Info);

    /// <summary>
    /// Errors always show as a warning with a fixed title.
    /// </summary>
    public void Error(string message) => MessageDialog.Show(Owner, message, "SolsaVex", MessageKind.Warning);

    public string? PickColor(string title, string? current, string standard)
    {
        var dialog = new ColorPickerWindow(title, current, standard) { Owner = Owner };
        return ModalDialog.Show(dialog) == true ? dialog.Color : null;
    }

    public string? PickFolder(string title, string? initial = null)
    {
        var dialog = new OpenFolderDialog { Title = title };
        // The initial folder is applied only if it is non-empty and exists.
        if (!string.IsNullOrEmpty(initial) && Directory.Exists(initial)) dialog.InitialDirectory = initial;
        return dialog.ShowDialog(Owner) == true ? dialog.FolderName : null;
    }

    public string? OpenFile(string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    public string[] OpenFiles(string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter, Multiselect = true };
        return dialog.ShowDialog(Owner) == true ? dialog.FileNames : [];
    }

    public string? SaveFile(string title, string filter, string fileName)
    {
        var dialog = new SaveFileDialog { Title = title, Filter = filter, FileName = fileName };
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    public bool EditTags(SongTagsViewModel tags) => ModalDialog.Show(new SongTagsWindow(tags) { Owner = Owner }) == true;
}
