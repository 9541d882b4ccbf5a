using System;
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using ZALNEVIK.Core;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Library;

namespace ZALNEVIK.App.ViewModels;

/// <summary>
/// Nodo dell'albero cartelle: una cartella della libreria (radice o sottocartella) con i suoi figli.
/// </summary>
public sealed partial class FolderNodeViewModel : ObservableObject
{
    public FolderNodeViewModel(string path, FolderNodeViewModel? parent)
    {
        Path = path;
        Parent = parent;
    }

    public string Path { get; }
    public FolderNodeViewModel? Parent { get; }
    public ObservableCollection<FolderNodeViewModel> Children { get; } = new();

    [ObservableProperty] private string _name = "";
    /// <summary>
    /// Every derived property must be listed here, or the warning and tooltip go stale. Count 0
    /// with Total 5 shows the warning for 5 songs.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CountText), nameof(OnlyWithoutLyrics), nameof(HiddenSongsText), nameof(ToolTip))] private int _count;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OnlyWithoutLyrics), nameof(HiddenSongsText), nameof(ToolTip))] private int _total;
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isSelected;

    /// <summary>Numero mostrato a destra: i brani con testo sotto questa cartella.</summary>
    public string CountText => Count.ToString("N0");
    /// <summary>Cartella che compare perche ha brani nascosti dal filtro "solo brani con testo".</summary>
    public bool OnlyWithoutLyrics => Count == 0 && Total > 0;
    /// <summary>Avviso esplicito ("Brani senza testo: N") sulle cartelle con quel caso, null altrimenti.</summary>
    public string? HiddenSongsText => OnlyWithoutLyrics
        ? L.T("Brani senza testo in questa cartella: {0}. Per vederli togli la spunta a \"Solo brani con testo\".", Total.ToString("N0"))
        : null;
    /// <summary>Evento di espansione: sollevato quando il nodo viene espanso.</summary>
    public event Action<FolderNodeViewModel>? Expanded;

    public string ToolTip => (HiddenSongsText is { } hidden) ? Path + "\n" + hidden : Path;
    /// <summary>
    /// GetFileName returns an empty string for a root such as "C:\" or for a path ending in a
    /// separator, so the full path is shown instead and the name is never blank.
    /// </summary>
    public string FolderName => System.IO.Path.GetFileName(Path) is { Length: > 0 } name ? name : Path;
    /// <summary>
    /// GetDirectoryName gives null or empty for a root, which leaves the parent text empty.
    /// </summary>
    public string ParentPathText => System.IO.Path.GetDirectoryName(Path) is { Length: > 0 } parentPath ? LibraryPaths.SearchFolder(parentPath) : "";
    /// <summary>
    /// Only root nodes can be removed.
    /// </summary>
    public bool CanRemove => Parent == null;

    /// <summary>Chiave di confronto/espansione per percorso, case-insensitive.</summary>
    public static string KeyOf(string path) => path.ToUpperInvariant();
    public string Key => KeyOf(Path);

    partial void OnIsExpandedChanged(bool value)
    {
        // Raised only on expand, not on collapse.
        if (value)
            Expanded?.Invoke(this);
    }
}
