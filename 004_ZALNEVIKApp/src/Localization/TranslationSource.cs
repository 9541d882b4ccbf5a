using ZALNEVIK.Core.I18n;
using System.ComponentModel;

namespace ZALNEVIK.App.Localization;

// Cambiare lingua riscrive i testi già mostrati: ogni riferimento alle risorse si registra qui e si
// ridisegna al segnale.
public sealed class TranslationSource : INotifyPropertyChanged
{
    public static TranslationSource Instance { get; } = new();
    public int Version { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Each language change bumps Version. The changed value makes every binding on it run its
    /// converter again.
    /// </summary>
    private TranslationSource() => L.Changed += () =>
    {
        Version++;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Version)));
    };
}
