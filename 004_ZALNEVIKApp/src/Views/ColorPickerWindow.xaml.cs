using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Lyrics;

namespace ZALNEVIK.App.Views;

/// <summary>Selettore dei colori personalizzati del testo: area saturazione × valore,
/// barra della tinta, preset fissi, casella esadecimale e il ripristino del colore standard.</summary>
public partial class ColorPickerWindow : Window
{
    private readonly string _standard;
    private double _h, _s, _v;
    private bool _typing;

    /// <summary>Una scelta rapida: il nome è già tradotto.</summary>
    public sealed record Preset(string Hex, string Name);

    /// <summary>Le gradazioni grigie e i colori di sfondo, nell'ordine del catalogo.</summary>
    private static IReadOnlyList<Preset> Presets()
    {
        var list = new List<Preset> { new("#000000", L.T("Nero")) };
        // Grey presets use their hex code as the name, and that name is what the tooltip shows.
        list.AddRange(new[] { "#444444", "#888888", "#AAAAAA", "#DDDDDD" }.Select(g => new Preset(g, g)));
        list.Add(new("#FFFFFF", L.T("Bianco")));
        list.AddRange(BackgroundColors.All.Skip(1).Select(c => new Preset(c.Hex, L.T(c.Name))));
        return list;
    }

    public ColorPickerWindow(string title, string current, string standard)
    {
        InitializeComponent();
        UiScale.Attach(this);
        Title = title;
        _standard = standard;
        Color = current;
        // OldSwatch keeps the starting colour for comparison and is set only here.
        OldSwatch.Background = Brush(current);
        Swatches.ItemsSource = Presets();
        SetHex(current);
    }

    /// <summary>Il colore scelto, in forma #RRGGBB.</summary>
    public string Color { get; private set; }

    private static SolidColorBrush Brush(string hex) =>
        new((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));

    private void SetHex(string hex)
    {
        var (h, s, v) = StageColors.ToHsv(hex);
        // La tinta resta quella di prima a saturazione nulla o nel nero: cosi'
        // un grigio non azzera il pallino della barra.
        if (s > 0 && v > 0) _h = h;
        _s = s;
        _v = v;
        Color = hex;
        Refresh();
    }

    private void SetHsv()
    {
        Color = StageColors.FromHsv(_h, _s, _v);
        Refresh();
    }

    private void Refresh()
    {
        HueFill.Fill = Brush(StageColors.FromHsv(_h, 1, 1));
        // The thumb is centred on the point. For example, s 0.5 on the 200-wide area gives left
        // 100 − 6 = 94.
        Canvas.SetLeft(SvThumb, _s * SvArea.Width - SvThumb.Width / 2);
        Canvas.SetTop(SvThumb, (1 - _v) * SvArea.Height - SvThumb.Height / 2);
        // Hue 180 on the 200-high bar puts the thumb top at 100 − 3 = 97.
        Canvas.SetTop(HueThumb, _h / 360 * HueBar.Height - HueThumb.Height / 2);
        NewSwatch.Background = Brush(Color);
        // Mentre si scrive in casella la corregge la scrittura stessa: accodarci
        // l'aggiornamento la farebbe ripartire a ogni passo.
        if (!_typing) HexBox.Text = Color;
    }

    private void OnSvDown(object sender, MouseButtonEventArgs e)
    {
        // Capture keeps a drag tracking outside the area, and PickSv clamps the position to 0–1.
        SvArea.CaptureMouse();
        PickSv(e.GetPosition(SvArea));
    }
    private void OnSvMove(object sender, MouseEventArgs e)
    { if (SvArea.IsMouseCaptured) PickSv(e.GetPosition(SvArea)); }
    private void OnSvUp(object sender, MouseButtonEventArgs e) => SvArea.ReleaseMouseCapture();

    private void PickSv(Point p)
    {
        _s = System.Math.Clamp(p.X / SvArea.Width, 0, 1);
        // Y grows downward, so the top row is full value.
        _v = 1 - System.Math.Clamp(p.Y / SvArea.Height, 0, 1);
        SetHsv();
    }

    private void OnHueDown(object sender, MouseButtonEventArgs e)
    {
        HueBar.CaptureMouse();
        PickHue(e.GetPosition(HueBar));
    }
    private void OnHueMove(object sender, MouseEventArgs e)
    { if (HueBar.IsMouseCaptured) PickHue(e.GetPosition(HueBar)); }
    private void OnHueUp(object sender, MouseButtonEventArgs e) => HueBar.ReleaseMouseCapture();

    private void PickHue(Point p)
    {
        // 359.9 e non 360: a 360 il rosso e il "quasi rosso" restano lontani.
        _h = System.Math.Clamp(p.Y / HueBar.Height, 0, 1) * 359.9;
        SetHsv();
    }

    private void OnSwatch(object sender, RoutedEventArgs e) => SetHex((string)((Button)sender).Tag);

    private void OnSwatchDoubleClick(object sender, MouseButtonEventArgs e)
    {
        SetHex((string)((Button)sender).Tag);
        // A double click selects the colour and confirms it in one step.
        ModalDialog.Close(this, true);
    }

    private void OnHexChanged(object sender, TextChangedEventArgs e)
    {
        var clean = StageColors.Clean(HexBox.Text);
        // Refresh writes HexBox.Text, which raises this handler again. When the cleaned text
        // already equals Color it returns here, so that echo doesn't loop. Text that can't be
        // parsed leaves the colour unchanged.
        if (clean is null || clean == Color) return;
        // While _typing is set, Refresh leaves the box alone, so the partial text stays as typed.
        _typing = true;
        try { SetHex(clean); }
        finally { _typing = false; }
    }

    private void OnStandard(object sender, RoutedEventArgs e) => SetHex(_standard);
    private void OnOk(object sender, RoutedEventArgs e) => ModalDialog.Close(this, true);
}
