using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace OpenIPTV.App;

/// <summary>The start-up window: name, version, what is being done and how far along it is.</summary>
public sealed class SplashWindow : Window
{
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 24, 0, 6), Foreground = Brushes.Gainsboro };
    private readonly ProgressBar _progress = new() { Height = 6, Maximum = 100 };

    public SplashWindow(string version)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        Title = "OpenIPTV";
        Width = 440;
        Height = 220;
        Background = new SolidColorBrush(Color.FromRgb(0x1e, 0x22, 0x2a));
        Content = new StackPanel
        {
            Margin = new Thickness(32),
            Children =
            {
                new TextBlock { Text = "OpenIPTV", FontSize = 32, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White },
                new TextBlock { Text = "Version " + version, Foreground = Brushes.Silver },
                _status,
                _progress,
            },
        };
    }

    public void Report(string text, double percent)
    {
        _status.Text = text;
        _progress.Value = percent;
    }

    public async Task FadeOutAndCloseAsync()
    {
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
        var done = new TaskCompletionSource();
        fade.Completed += (_, _) => done.TrySetResult();
        BeginAnimation(OpacityProperty, fade);
        await done.Task;
        Close();
    }
}
