/*
 * Decides which top-bar buttons are visible: a button shows only when its module is available and
 * the user has pinned it. Any change on the modules view model re-notifies every button. Pinning
 * saves the settings and notifies only that button.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.ViewModels;

/// <summary>Barra in alto: quali pulsanti mostrare. Un pulsante compare se il suo modulo è
/// disponibile e l'utente lo ha fissato nella barra.</summary>
public sealed class TopBarViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly ModulesViewModel _modules;
    private readonly Action _save;

    public TopBarViewModel(AppSettings settings, ModulesViewModel modules, Action save)
    {
        _settings = settings;
        _modules = modules;
        _save = save;
        // An empty property name tells bindings that every property changed, so all buttons are
        // re-read.
        modules.PropertyChanged += (_, _) => OnPropertyChanged(string.Empty);
    }

    // disponibilità per modulo e scelta dell'utente
    public bool Record => InBar(nameof(Record));
    public bool Effects => InBar(nameof(Effects));
    public bool Background => InBar(nameof(Background));
    public bool MusicPrograms => InBar(nameof(MusicPrograms));
    public bool ScanLibrary => InBar(nameof(ScanLibrary));
    public bool Screens => InBar(nameof(Screens));
    public bool Settings => InBar(nameof(Settings));

    /// <summary>
    /// Only the four module-backed buttons can be unavailable; any other name, such as ScanLibrary
    /// or Screens, counts as available.
    /// </summary>
    public bool IsAvailable(string button) => button switch
    {
        nameof(Record) => _modules.Recording,
        nameof(Effects) => _modules.Effects,
        nameof(Background) => _modules.Background,
        nameof(MusicPrograms) => _modules.MusicProgram,
        _ => true,
    };

    public bool IsPinned(string button) => _settings.IsTopBarButtonShown(button);

    public void SetPinned(string button, bool pinned)
    {
        // An unchanged pin state returns before saving or notifying.
        if (IsPinned(button) == pinned) return;
        _settings.SetTopBarButtonShown(button, pinned);
        _save();
        // The button name is raised as the property name, so only names matching one of the bool
        // properties above refresh a button.
        OnPropertyChanged(button);
    }

    private bool InBar(string button) => IsAvailable(button) && IsPinned(button);
}
