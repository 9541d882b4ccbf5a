using System.Windows;
using System.Windows.Controls;
using ZALNEVIK.App.ViewModels;

namespace ZALNEVIK.App.Views;

/// <summary>
/// La visualizzazione del testo, condivisa tra l'anteprima nella finestra principale e la
/// finestra propria dell'output.
/// </summary>
public partial class StageView : UserControl
{
    public StageView() => InitializeComponent();

    /// <summary>Vero nella finestra propria dell'output, falso nell'anteprima incorporata.</summary>
    public bool IsOutput
    {
        get => (bool)GetValue(IsOutputProperty);
        set => SetValue(IsOutputProperty, value);
    }

    /// <summary>
    /// The three flags default to false, which means the embedded preview on a screen that is not
    /// the PC's.
    /// </summary>
    public static readonly DependencyProperty IsOutputProperty =
        DependencyProperty.Register(nameof(IsOutput), typeof(bool), typeof(StageView),
            new PropertyMetadata(false));

    /// <summary>Vero quando la vista è mostrata sullo schermo del PC.</summary>
    public bool IsPcScreen
    {
        get => (bool)GetValue(IsPcScreenProperty);
        set => SetValue(IsPcScreenProperty, value);
    }

    public static readonly DependencyProperty IsPcScreenProperty =
        DependencyProperty.Register(nameof(IsPcScreen), typeof(bool), typeof(StageView),
            new PropertyMetadata(false));

    /// <summary>Vero per la vista usata nella cattura.</summary>
    public bool IsCapture
    {
        get => (bool)GetValue(IsCaptureProperty);
        set => SetValue(IsCaptureProperty, value);
    }

    public static readonly DependencyProperty IsCaptureProperty =
        DependencyProperty.Register(nameof(IsCapture), typeof(bool), typeof(StageView),
            new PropertyMetadata(false));

    /// <summary>
    /// Trascinamento del riquadro degli accordi finito: salva il riquadro.
    /// </summary>
    private void OnChordFrameDragCompleted(object? sender, EventArgs e)
    {
        (DataContext as MainViewModel)?.SaveChordFrame();
    }
}
