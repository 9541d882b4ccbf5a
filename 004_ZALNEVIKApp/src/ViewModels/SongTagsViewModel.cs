using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Library;

namespace ZALNEVIK.App.ViewModels;

/// <summary>
/// I tag di un MP3 da modificare: i campi di testo, il commento e la copertina. Le modifiche
/// tornano nei tag ricevuti solo con <see cref="Apply"/>; il file lo scrive chi ha aperto la finestra.
/// </summary>
public sealed partial class SongTagsViewModel : ObservableObject
{
    private readonly Id3Tags _tags;
    private readonly IDialogs _dialogs;
    private Id3Picture? _cover;
    private bool _coverChanged;

    public SongTagsViewModel(string fileName, Id3Tags tags, IDialogs dialogs)
    {
        FileName = fileName;
        _tags = tags;
        _dialogs = dialogs;
        foreach (var (key, value) in tags.Texts)
            Fields.Add(new TagFieldViewModel(key.StartsWith(Id3Tags.UserTextPrefix, StringComparison.Ordinal)
                ? key[Id3Tags.UserTextPrefix.Length..] : key, value));
        // The window focuses the first row, so a file without tags starts with an empty title.
        if (Fields.Count == 0) Fields.Add(new TagFieldViewModel("TIT2", ""));
        _comment = tags.Comment;
        _cover = tags.Cover;
    }

    public string FileName { get; }

    public ObservableCollection<TagFieldViewModel> Fields { get; } = [];

    /// <summary>A new row was added: the window scrolls to it and puts the cursor in its name.</summary>
    public event Action<TagFieldViewModel>? FieldAdded;

    [ObservableProperty] private string _comment;

    public ImageSource? Cover => _cover is { } c ? Picture(c.Data) : null;

    public bool HasCover => _cover is not null;

    [RelayCommand]
    private void AddField()
    {
        var field = new TagFieldViewModel("", "");
        Fields.Add(field);
        FieldAdded?.Invoke(field);
    }

    [RelayCommand]
    private void RemoveField(TagFieldViewModel? field)
    {
        if (field is not null) Fields.Remove(field);
    }

    [RelayCommand]
    private void ChangeCover()
    {
        if (_dialogs.OpenFile(L.T("Copertina"), "JPEG, PNG|*.jpg;*.jpeg;*.png") is not { } path) return;
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _dialogs.Error(ex.Message); return; }
        if (Picture(data) is null) { _dialogs.Error(L.T("Immagine non leggibile.")); return; }
        SetCover(new Id3Picture(Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg", data));
    }

    [RelayCommand]
    private void RemoveCover() => SetCover(null);

    private void SetCover(Id3Picture? cover)
    {
        _cover = cover;
        _coverChanged = true;
        OnPropertyChanged(nameof(Cover));
        OnPropertyChanged(nameof(HasCover));
    }

    private static ImageSource? Picture(byte[] data)
    {
        try { return QueueViewModel.Png(data); }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Writes the rows back into the tags: a name that is a frame id (T and three capitals or
    /// digits) is that frame, any other name a user text (TXXX) with that description. Rows
    /// without a name are dropped; of two rows with one name, the later wins.
    /// </summary>
    public void Apply()
    {
        _tags.Texts.Clear();
        foreach (var field in Fields)
        {
            var name = field.Name.Trim();
            if (name.Length == 0) continue;
            bool frame = name.Length == 4 && name[0] == 'T' && name != "TXXX" && name.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9');
            _tags.Texts[frame ? name : Id3Tags.UserTextPrefix + name] = field.Value;
        }
        _tags.Comment = Comment.Trim();
        if (_coverChanged) _tags.Cover = _cover;
    }
}

/// <summary>Un campo dei tag: il nome (l'id del frame o la descrizione di un testo libero) e il valore.</summary>
public sealed partial class TagFieldViewModel(string name, string value) : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Label))] private string _name = name;
    [ObservableProperty] private string _value = value;

    /// <summary>What the common frames hold, beside their id.</summary>
    public string Label => Name switch
    {
        "TIT2" => L.T("Titolo"),
        "TPE1" => L.T("Artista"),
        "TYER" => L.T("Anno"),
        _ => "",
    };
}
