using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace ZALNEVIK.App.Localization;

// {loc:T Chiave} per i testi interi; il testo si aggiorna quando cambia la lingua.
[MarkupExtensionReturnType(typeof(object))]
public sealed class TExtension(string key) : MarkupExtension
{
    /// <summary>
    /// XAML can create it without arguments and set Key afterwards. The key then starts empty.
    /// </summary>
    public TExtension() : this("") { }

    [ConstructorArgument("key")] public string Key { get; set; } = key;

    /// <summary>
    /// The binding watches Version, not the text. The key goes in as the converter parameter, so
    /// every language change retranslates it.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding(nameof(TranslationSource.Version))
        {
            Source = TranslationSource.Instance,
            Mode = BindingMode.OneWay,
            Converter = TranslateConverter.Instance,
            ConverterParameter = Key,
        }.ProvideValue(serviceProvider);
}
