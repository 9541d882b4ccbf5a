using System;
using System.Globalization;
using System.Windows.Data;
using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.App.Localization;

// Il valore è la Version di TranslationSource, che cambia con la lingua; il testo è la chiave
// italiana passata come parametro, tradotta nella lingua corrente.
public sealed class TranslateConverter : IValueConverter
{
    public static TranslateConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        L.T(parameter as string ?? "");

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
