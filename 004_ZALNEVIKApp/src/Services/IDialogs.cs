/*
 * Gathers the app's file and folder pickers, message boxes, tag editor and color picker behind one
 * interface, so view models can ask the user for input without opening windows themselves.
 */
using ZALNEVIK.App.ViewModels;

namespace ZALNEVIK.App.Services;

// Selettori di file e cartelle, messaggi e finestre da aprire.
public interface IDialogs
{
    string Prompt(string title, string label, string initial = "", bool multiline = false);
    bool Confirm(string title, string message);
    void Info(string title, string message);
    void Error(string message);
    string? PickFolder(string title, string? initial = null);
    string? OpenFile(string title, string filter);
    string[]? OpenFiles(string title, string filter);
    string? SaveFile(string title, string filter, string fileName);
    bool EditTags(SongTagsViewModel tags);
    string? PickColor(string title, string current, string standard);
}
