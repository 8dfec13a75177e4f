/*
 * Prompts for a server password and shows the host, port and user name. Connect stores a non-empty
 * password in Password and closes with a true result, while Cancel closes with false.
 */
using System.Windows;
using ApiPayloads;

namespace WelviRo;

/// <summary>
/// Asks for the password of a server connection when it is needed.
/// </summary>
public partial class PasswordPromptWindow : Window
{
    public PasswordPromptWindow(string host, int port, string username)
    {
        InitializeComponent();
        WindowHelper.a(this);
        // For example, host "srv" and port 21 are shown as "srv:21".
        ServerText.Text = host + ":" + port;
        UsernameText.Text = username;
        Loaded += (_, _) =>
        {
            App.ApplyCurrentTitleBarTheme(this);
            // Focus is set once the window has loaded, so typing goes straight to the password
            // box.
            PasswordBox.Focus();
        };
    }

    public string? Password { get; private set; }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // An empty password keeps the window open, and Password stays null.
        if (string.IsNullOrEmpty(PasswordBox.Password))
        {
            MessageBox.Show(this, "Enter a password to continue.", "Password required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Password = PasswordBox.Password;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
