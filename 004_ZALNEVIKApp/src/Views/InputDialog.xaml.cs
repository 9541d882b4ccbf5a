/*
 * Asks for a single line of text, or several when multiline is set, starting from the given value;
 * the caller reads Value once OK closes the dialog through ModalDialog.
 */
using System.Windows;
using ZALNEVIK.App.Services;

namespace ZALNEVIK.App.Views;

public partial class InputDialog : Window
{
    public InputDialog(string title, string label, string initial, bool multiline)
    {
        InitializeComponent();
        UiScale.Attach(this);
        Title = title;
        LabelText.Text = label;
        ValueBox.Text = initial;
        if (multiline)
        {
            ValueBox.AcceptsReturn = true;
            ValueBox.TextWrapping = TextWrapping.Wrap;
            ValueBox.Height = 120;
            ValueBox.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
        }
        // Focus and selection wait for Loaded, so typing at once replaces the whole initial text.
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.SelectAll();
        };
    }

    public string Value => ValueBox.Text;

    private void OnOk(object sender, RoutedEventArgs e) => ModalDialog.Close(this, true);
}
