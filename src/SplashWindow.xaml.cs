/*
 * Shows a borderless, topmost, centred window with the app name and a loading line while the app
 * starts. The code-behind only builds the visual tree defined in the XAML; showing and closing the
 * window are left to the caller.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Animation;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using CornerRadius = System.Windows.CornerRadius;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Label = System.Windows.Controls.Label;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Stopwatch = System.Diagnostics.Stopwatch;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;

namespace WelviRo
{
    /// <summary>
    /// Splash screen shown at app startup.
    /// </summary>
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// Has no state or logic, so the window's look and placement come entirely from its XAML
        /// properties.
        /// </summary>
        public SplashWindow()
        {
            InitializeComponent();
        }
    }
}
