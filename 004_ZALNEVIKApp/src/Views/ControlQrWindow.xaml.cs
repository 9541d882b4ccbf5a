/*
 * Shows the queue's control address while remote control is on. The window binds to the queue view
 * model, asks it to refresh the address on opening, and closes itself once IsControlOn turns
 * false.
 */
using System.ComponentModel;
using System.Windows;
using ZALNEVIK.App.Services;
using ZALNEVIK.App.ViewModels;

namespace ZALNEVIK.App.Views;

public partial class ControlQrWindow : Window
{
    private readonly QueueViewModel _queue;

    public ControlQrWindow(QueueViewModel queue)
    {
        InitializeComponent();
        UiScale.Attach(this);
        DataContext = _queue = queue;
        queue.PropertyChanged += OnQueueChanged;
        queue.RefreshControlAddress();
    }

    private void OnQueueChanged(object? sender, PropertyChangedEventArgs e)
    {
        // in pista senza server non ci sono indirizzi da mostrare.
        if (e.PropertyName == nameof(QueueViewModel.IsControlOn) && !_queue.IsControlOn) Close();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(System.EventArgs e)
    {
        // Detaching the handler stops the queue from holding this closed window and calling Close
        // on it again later.
        _queue.PropertyChanged -= OnQueueChanged;
        base.OnClosed(e);
    }
}
