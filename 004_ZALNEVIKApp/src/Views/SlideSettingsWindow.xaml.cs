using System.Windows;
using ZALNEVIK.App.ViewModels;
using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.App.Views;

/// <summary>
/// Impostazioni della singola slide.
/// </summary>
public partial class SlideSettingsWindow : Window
{
    public SlideSettingsWindow(SlideViewModel slide, PresentationsViewModel choices)
    {
        // Set before InitializeComponent so that bindings to Choices, which has no change
        // notification, see the value when the XAML loads.
        Choices = choices;
        InitializeComponent();
        Services.UiScale.Attach(this);
        DataContext = slide;
        Title = L.T("Impostazioni della slide");
    }

    public PresentationsViewModel Choices { get; }
}
