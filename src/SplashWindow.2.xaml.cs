using System.Windows;

namespace WelviRo;

/// <summary>
/// Startup splash window shown while the application starts.
/// </summary>
public partial class SplashWindow : Window
{
    /// <summary>
    /// No logic here; whoever shows this window must also close it.
    /// </summary>
    public SplashWindow()
    {
        InitializeComponent();
    }
}
