using System.IO;
using System.Windows;
using HMWMC.Remote.App.Models;
using HMWMC.Remote.App.ViewModels;

namespace HMWMC.Remote.App;

public partial class App : Application
{
    private static readonly object _logLock = new();
    private static readonly string _logPath = Path.Combine(Path.GetTempPath(), "HMWMC", "HMWMC.Remote.log");
    private static bool _donationPromptShown;

    /// <summary>Set once a session has been left in this run.</summary>
    public static bool HadSession { get; set; }

    private void OnStartup(object sender, StartupEventArgs e)
    {
        var settings = AppSettings.Load();
        var window = new MainWindow { DataContext = new MainViewModel(settings) };
        window.Show();
    }

    /// <summary>Asks for support of the program, at most once per run and only after a session.</summary>
    public static void ShowDonationPromptOnce()
    {
        if (!HadSession || _donationPromptShown)
            return;

        _donationPromptShown = true;
        MessageBox.Show(
            "Thank you for using HMWMC Remote. If it helps you, please consider supporting its development.",
            "Support HMWMC Remote",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>Appends a timestamped line to the log in the temp folder; safe from any thread, never throws.</summary>
    public static void Log(string message)
    {
        try
        {
            lock (_logLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
                File.AppendAllText(_logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never take the app down.
        }
    }
}
