/*
 * Wraps one voice effect's settings as bindable pieces: a numeric parameter, a switch, a list of
 * choices, an action button, and the module that groups them. Each piece reads through a getter
 * applied to the owner's Current settings and writes by handing a setter to the owner's Edit. None
 * of them stores the value itself. FxModule.Refresh re-raises notifications for its switch and all
 * its choices, params and switches, so the view catches up when Current changes outside these
 * setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZALNEVIK.Core.Effects;
using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.App.ViewModels;

/// <summary>Parametro numerico di un effetto: ogni modifica passa subito alle impostazioni
/// correnti dell'effetto.</summary>
public sealed class FxParam : ObservableObject
{
    /// <summary>
    /// The owner's Current settings are the only store of the value; this class holds only the
    /// accessors.
    /// </summary>
    private readonly VoiceFxViewModel _owner;
    private readonly Func<double, string> _format;
    private readonly Func<VoiceFxSettings, double> _get;
    private readonly Action<VoiceFxSettings, double> _set;

    /// <summary>
    /// Minimum, Maximum and Step are only exposed to the view; the Value setter does not clamp to
    /// them.
    /// </summary>
    public FxParam(VoiceFxViewModel owner, string label, double min, double max, double step,
        Func<double, string> format, Func<VoiceFxSettings, double> get, Action<VoiceFxSettings, double> set)
    {
        _owner = owner;
        _format = format;
        _get = get;
        _set = set;
        Label = label;
        Minimum = min;
        Maximum = max;
        Step = step;
    }

    public string Label { get; }
    public double Minimum { get; }
    public double Maximum { get; }
    public double Step { get; }

    public double Value
    {
        get => _get(_owner.Current);
        set
        {
            // Differences under 1e-9 make no edit. For example, moving from 0.5 to 0.5000000001
            // leaves the settings untouched.
            if (Math.Abs(value - Value) < 1e-9) return;
            _owner.Edit(s => _set(s, value));
            // Text is re-notified along with Value, since it is formatted from it.
            Refresh();
        }
    }

    /// <summary>
    /// Text is recomputed from the current Value on each read.
    /// </summary>
    public string Text => _format(Value);

    public void Refresh()
    {
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(Text));
    }
}

/// <summary>Interruttore di un effetto.</summary>
public sealed class FxSwitch : ObservableObject
{
    private readonly VoiceFxViewModel _owner;
    private readonly Func<VoiceFxSettings, bool> _get;
    private readonly Action<VoiceFxSettings, bool> _set;

    public FxSwitch(VoiceFxViewModel owner, string label,
        Func<VoiceFxSettings, bool> get, Action<VoiceFxSettings, bool> set)
    {
        _owner = owner;
        _get = get;
        _set = set;
        Label = label;
    }

    public string Label { get; }

    public bool Value
    {
        get => _get(_owner.Current);
        set
        {
            // Setting the same state makes no edit and raises no notification.
            if (value == Value) return;
            _owner.Edit(s => _set(s, value));
            OnPropertyChanged();
        }
    }

    public void Refresh() => OnPropertyChanged(nameof(Value));
}

/// <summary>Elenco di scelte di un effetto.</summary>
public sealed class FxChoice : ObservableObject
{
    private readonly VoiceFxViewModel _owner;
    private readonly Func<VoiceFxSettings, string> _get;
    private readonly Action<VoiceFxSettings, string> _set;

    public FxChoice(VoiceFxViewModel owner, string label, IReadOnlyList<Choice> options,
        Func<VoiceFxSettings, string> get, Action<VoiceFxSettings, string> set)
    {
        _owner = owner;
        _get = get;
        _set = set;
        Label = label;
        Options = options;
    }

    public string Label { get; }
    public IReadOnlyList<Choice> Options { get; }

    public Choice Selected
    {
        // An id that matches no option falls back to the first one. Options must therefore hold at
        // least one entry, or the indexer throws.
        get => Options.FirstOrDefault(o => o.Id == _get(_owner.Current)) ?? Options[0];
        set
        {
            // A null selection or the already-selected id causes no edit.
            if (value == null || value.Id == _get(_owner.Current)) return;
            _owner.Edit(s => _set(s, value.Id));
            OnPropertyChanged();
        }
    }

    public void Refresh() => OnPropertyChanged(nameof(Selected));
}

/// <summary>Pulsante d'azione di un effetto: etichetta, comando e parametro.</summary>
/// <param name="ToolTip">Suggerimento mostrato sul pulsante.</param>
public sealed record FxAction(string Label, ICommand Command, object Parameter = null, string ToolTip = null);

/// <summary>Un effetto dell'elenco: l'interruttore di attivazione, con le sue scelte, i suoi
/// parametri, interruttori e azioni.</summary>
public sealed class FxModule : ObservableObject
{
    private readonly VoiceFxViewModel _owner;
    private readonly Func<VoiceFxSettings, bool> _getOn;
    private readonly Action<VoiceFxSettings, bool> _setOn;

    public FxModule(VoiceFxViewModel owner, string title, string description,
        Func<VoiceFxSettings, bool> getOn, Action<VoiceFxSettings, bool> setOn)
    {
        _owner = owner;
        _getOn = getOn;
        _setOn = setOn;
        Title = title;
        Description = description;
        // All four lists start empty, and as plain lists they raise no notification when filled
        // later.
        Choices = [];
        Params = [];
        Switches = [];
        Actions = [];
    }

    public string Title { get; }
    public string Description { get; }
    public List<FxChoice> Choices { get; }
    public List<FxParam> Params { get; }
    public List<FxSwitch> Switches { get; }
    public List<FxAction> Actions { get; }

    public bool On
    {
        get => _getOn(_owner.Current);
        set
        {
            // Setting the same state makes no edit.
            if (value == On) return;
            _owner.Edit(s => _setOn(s, value));
            OnPropertyChanged(nameof(On));
        }
    }

    /// <summary>
    /// Actions are not refreshed because they read nothing from the settings.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(On));
        foreach (var c in Choices) c.Refresh();
        foreach (var p in Params) p.Refresh();
        foreach (var s in Switches) s.Refresh();
    }
}
