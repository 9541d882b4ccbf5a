using System.Windows;
using System.Windows.Controls;

namespace ZALNEVIK.App.Views;

/// <summary>
/// Pannello di trasporto: sinistra · centro · destra · <b>elimina</b> (nell'ordine del markup)
/// su una riga sola in larghezze ampie; quando le parti laterali e il centro non ridotto
/// sotto <see cref="MinCenterWidth"/> non entrerebbero nella larghezza disponibile, la parte
/// destra passa in una seconda riga, centrata sotto il resto.
/// </summary>
public sealed class TransportPanel : Panel
{
    /// <summary>
    /// Both properties invalidate measure, so changing them recalculates whether two rows are
    /// needed.
    /// </summary>
    public static readonly DependencyProperty MinCenterWidthProperty = DependencyProperty.Register(
        nameof(MinCenterWidth), typeof(double), typeof(TransportPanel),
        new FrameworkPropertyMetadata(320.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty RowGapProperty = DependencyProperty.Register(
        nameof(RowGap), typeof(double), typeof(TransportPanel),
        new FrameworkPropertyMetadata(8.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Larghezza sotto la quale il centro non scende prima di passare a due righe.</summary>
    public double MinCenterWidth
    {
        get => (double)GetValue(MinCenterWidthProperty);
        set => SetValue(MinCenterWidthProperty, value);
    }

    public double RowGap
    {
        get => (double)GetValue(RowGapProperty);
        set => SetValue(RowGapProperty, value);
    }

    private bool _twoRows;
    private double _firstRowHeight;

    /// <summary>
    /// A missing child yields null and then counts as width and height 0, so the panel works with
    /// fewer than four children.
    /// </summary>
    private UIElement? Child(int index) => index < InternalChildren.Count ? InternalChildren[index] : null;

    protected override Size MeasureOverride(Size available)
    {
        var left = Child(0);
        var center = Child(1);
        var right = Child(2);
        var erase = Child(3);
        // The sides are measured with no limit so their natural width decides the layout. Only the
        // center is squeezed.
        var unconstrained = new Size(double.PositiveInfinity, double.PositiveInfinity);
        left?.Measure(unconstrained);
        right?.Measure(unconstrained);
        erase?.Measure(unconstrained);

        var leftWidth = WidthOf(left);
        var rightWidth = WidthOf(right);
        var eraseWidth = WidthOf(erase);
        // With left 200, right 300, erase 40 and MinCenterWidth 320 the total is 860: at width 800
        // two rows, at 900 one. Unlimited width or an empty right part never gives two rows.
        _twoRows = !double.IsInfinity(available.Width) && rightWidth > 0 &&
                   leftWidth + rightWidth + eraseWidth + MinCenterWidth > available.Width;
        // La parte destra sta nella prima riga solo in una riga; altrimenti cede il proprio spazio al centro.
        double sideWidths = leftWidth + eraseWidth + (_twoRows ? 0 : rightWidth);
        // The center takes all the remaining width, down to 0. With unlimited width it gets
        // exactly MinCenterWidth.
        double centerWidth = double.IsInfinity(available.Width) ? MinCenterWidth : Math.Max(0, available.Width - sideWidths);
        center?.Measure(new Size(centerWidth, available.Height));

        _firstRowHeight = Math.Max(Math.Max(HeightOf(left), HeightOf(center)), HeightOf(erase));
        double height = _firstRowHeight;
        if (_twoRows)
        {
            // In two rows the right part is remeasured within the full width, because it has a row
            // of its own.
            right!.Measure(new Size(available.Width, double.PositiveInfinity));
            height += RowGap + HeightOf(right);
        }
        else height = Math.Max(height, HeightOf(right));
        return new Size(double.IsInfinity(available.Width)
            ? sideWidths + centerWidth
            : available.Width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var left = Child(0);
        var center = Child(1);
        var right = Child(2);
        var erase = Child(3);
        double leftWidth = WidthOf(left);
        double rightWidth = WidthOf(right);
        double eraseWidth = WidthOf(erase);
        // In one row the children take the whole final height. In two rows the first row keeps the
        // height found in Measure.
        double firstHeight = _twoRows ? _firstRowHeight : final.Height;
        left?.Arrange(new Rect(0, 0, leftWidth, firstHeight));
        // Erase is always pinned to the right edge, in both layouts.
        erase?.Arrange(new Rect(Math.Max(0, final.Width - eraseWidth), 0, eraseWidth, firstHeight));
        if (_twoRows)
        {
            center?.Arrange(new Rect(leftWidth, 0, Math.Max(0, final.Width - leftWidth - eraseWidth), firstHeight));
            // La seconda riga è centrata orizzontalmente.
            double rightVisible = Math.Min(rightWidth, final.Width);
            right?.Arrange(new Rect((final.Width - rightVisible) / 2, firstHeight + RowGap, rightVisible, HeightOf(right)));
        }
        else
        {
            center?.Arrange(new Rect(leftWidth, 0, Math.Max(0, final.Width - leftWidth - rightWidth - eraseWidth), firstHeight));
            right?.Arrange(new Rect(Math.Max(0, final.Width - eraseWidth - rightWidth), 0, rightWidth, firstHeight));
        }
        return final;
    }

    private static double WidthOf(UIElement? element) => element?.DesiredSize.Width ?? 0;

    private static double HeightOf(UIElement? element) => element?.DesiredSize.Height ?? 0;
}
