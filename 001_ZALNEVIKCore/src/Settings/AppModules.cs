using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZALNEVIK.Core.Settings;

/// <summary>
/// Welche Programmteile vorhanden sind.
///
/// Die Schalter hängen voneinander ab:
/// Handys brauchen Sänger,
/// Kampf braucht Handys,
/// (verschachtelt: keine Sänger → keine Handys → kein Kampf).
/// Es wird immer nur der oberste umgestellt, der rest folgt.
/// Normalize makes JSON self-consistent even when edited by hand.
/// </summary>
public sealed class AppModules {
    public bool Preview { get; set; } = true;
    public bool SecondPlaylist { get; set; } = true;
    public bool Stats { get; set; } = true;
    public bool Presentations { get; set; } = true;
    public bool Quiz { get; set; } = true;
    public bool MusicProgram { get; set; } = true;
    public bool Recording { get; set; } = true;
    public bool Singers { get; set; } = true;
    public bool SingersPhones { get; set; } = true;
    public bool SingersControl { get; set; } = true;
    public bool Battle { get; set; } = true;
    public bool Background { get; set; } = true;
    /// <summary>Effektstufe — am billigsten zuerst: aus, einfach, voll.</summary>
    public string Effects { get; set; } = EffectsModes.Full;

    /// <summary>
    /// The raw flags may stay true under a switched-off parent; these derived values respect the
    /// dependency chain.
    /// </summary>
    [JsonIgnore] public bool PhonesOn => Singers && SingersPhones;
    [JsonIgnore] public bool ControlOn => Singers && SingersControl;
    [JsonIgnore] public bool BattleOn => PhonesOn && Battle;
    [JsonIgnore] public bool StatsOn => Singers && Stats;
    [JsonIgnore] public bool EffectsOn => Effects != EffectsModes.Off;


    public void SetSingers(bool on) {
        Singers = on;
        // Switching singers off clears every dependent switch, including Stats.
        if (!on) Singers = SingersPhones = SingersControl = Battle = Stats = false;
    }

    public void SetPhones(bool on) {
        SingersPhones = on;
        // Phones on forces Singers on; phones off also drops Battle, which needs phones.
        if (on) Singers = true; else Battle = false;
    }

    public void SetControl(bool on) => SetSub(on, () => SingersControl = on);
    public void SetStats(bool on) => SetSub(on, () => Stats = on);

    public void SetBattle(bool on) {
        // Battle cannot be switched on without phones; the call is silently ignored.
        if (on && !SingersPhones) return;
        SetSub(on, () => Battle = on);
    }

    private void SetSub(bool on, Action set) {
        set();
        // Turning a sub-switch on also turns its parent Singers on.
        if (on) Singers = true;
    }

    /// <summary>Die einfache Effektstufe.</summary>
    [JsonIgnore] public bool EffectsSimple => Effects == EffectsModes.Simple;

    /// <summary>Repariert ungültige oder widersprüchliche Werte</summary>
    public AppModules Normalize() {
        // An unknown effects level falls back to Full.
        if (!EffectsModes.All.Contains(Effects)) Effects = EffectsModes.Full;
        // Reapplies the cascade so hand-edited JSON with Singers off but children on is made
        // consistent.
        if (!Singers) SetSingers(false);
        if (!SingersPhones) Battle = false;
        return this;
    }

    /// <summary>
    /// A shallow copy suffices because all members are bools and an immutable string.
    /// </summary>
    public AppModules Clone() => (AppModules)MemberwiseClone();

    /// <summary>Verglichen wird über die JSON-Form</summary>
    public bool SameAs(AppModules other) =>
        JsonSerializer.Serialize(this) == JsonSerializer.Serialize(other);
}
