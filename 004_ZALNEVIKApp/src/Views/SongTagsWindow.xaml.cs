using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZALNEVIK.App.ViewModels;

namespace ZALNEVIK.App.Views;

public partial class SongTagsWindow : Window
{
    /// <summary>
    /// Un campo appena aggiunto viene portato in vista e riceve il focus, così il nome
    /// può essere scelto subito senza cercare la riga in fondo.
    /// </summary>
    public SongTagsWindow(SongTagsViewModel vm)
    {
        InitializeComponent();
        Services.UiScale.Attach(this);
        DataContext = vm;
        // Deferred to Loaded priority: when FieldAdded fires, the row for the new field does not
        // yet have a generated container.
        vm.FieldAdded += field => Dispatcher.BeginInvoke(new Action(() => FocusField(field)),
            System.Windows.Threading.DispatcherPriority.Loaded);
        // Solo dopo Show: sull'elemento non ancora visualizzato BringIntoView non ha effetto.
        Loaded += (_, _) => FocusField(vm.Fields[0]);
    }

    private void FocusField(TagFieldViewModel field)
    {
        // Does nothing if the row has no container yet, for example when it is virtualized.
        if (FieldsList.ItemContainerGenerator.ContainerFromItem(field) is not FrameworkElement row) return;
        row.BringIntoView();
        if (FindTextBox(row) is { } box)
        {
            box.Focus();
            box.SelectAll();
        }
    }

    /// <summary>
    /// Depth-first search: returns the first TextBox in visual order, which is the name box of the
    /// row.
    /// </summary>
    private static TextBox? FindTextBox(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is TextBox box) return box;
            if (FindTextBox(child) is { } nested) return nested;
        }
        return null;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        ((SongTagsViewModel)DataContext).Apply();
        Services.ModalDialog.Close(this, true);
    }
}
