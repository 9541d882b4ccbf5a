using System.Media;
using System.Windows;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.App.Views;

/// <summary>The program's message box, in the theme's colours: OK for a notice, Yes/No for a question, Donate/Close for the thanks.</summary>
public partial class MessageDialog : Window
{
    private MessageDialog(string message, string title, MessageKind kind)
    {
        InitializeComponent();
        UiScale.Attach(this);
        Title = title;
        MessageText.Text = message;
        (YesButton.Content, NoButton.Content) = kind switch
        {
            MessageKind.Question => (L.T("Sì"), L.T("No")),
            MessageKind.Donate => (L.T("Dona"), L.T("Chiudi")),
            _ => ("OK", null)
        };
        // A notice has one button.
        if (NoButton.Content is null) NoButton.Visibility = Visibility.Collapsed;
        Loaded += (_, _) =>
        {
            (kind switch
            {
                MessageKind.Error => SystemSounds.Hand,
                MessageKind.Warning => SystemSounds.Exclamation,
                MessageKind.Question => SystemSounds.Question,
                _ => SystemSounds.Asterisk
            }).Play();
            YesButton.Focus();
        };
    }

    /// <summary>True for OK or Yes (and Donate); false for No, Close or the window's own close box.</summary>
    public static bool Show(Window? owner, string message, string title, MessageKind kind)
    {
        var dialog = new MessageDialog(message, title, kind);
        // Only a window already on screen can own another; else the dialog stands on its own.
        if (owner is { IsVisible: true }) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return ModalDialog.Show(dialog) == true;
    }

    private void OnYes(object sender, RoutedEventArgs e) => ModalDialog.Close(this, true);

    private void OnNo(object sender, RoutedEventArgs e) => ModalDialog.Close(this, false);
}
