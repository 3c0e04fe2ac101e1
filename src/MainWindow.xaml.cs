/*
 * Holds back the first close of the window until the final disconnect has been sent and clipboard
 * sync has stopped on both screens, then closes again.
 */
using System.ComponentModel;
using System.Windows;
using HMWMC.Remote.App.ViewModels;

namespace HMWMC.Remote.App;

public partial class MainWindow : Window
{
    private bool _disconnectSent;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>Tells the other side first, so that it returns to its start screen, then closes.</summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        if (_disconnectSent || DataContext is not MainViewModel viewModel)
        {
            base.OnClosing(e);
            return;
        }

        // The await below would otherwise let the close finish before the message goes out; the
        // flag set next lets the second Close pass straight through.
        e.Cancel = true;
        _disconnectSent = true;
        await viewModel.SendFinalDisconnectAsync();
        viewModel.AgentVm.StopClipboardSync();
        viewModel.ViewerVm.StopClipboardSync();
        _ = Dispatcher.BeginInvoke(Close);
    }
}
