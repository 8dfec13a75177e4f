/*
 * Modal dialog that shows the server as host:port and the username, and asks for a password;
 * Cancel closes it with DialogResult false.
 */
using System.Windows;

namespace WelviRo;

public partial class PasswordPromptWindow : Window
{
    public string Password { get; private set; }

    public PasswordPromptWindow(string host, int port, string username)
    {
        InitializeComponent();
        ServerText.Text = $"{host}:{port}";
        UsernameText.Text = username;

        Loaded += (s, e) =>
        {
            App.ApplyCurrentTitleBarTheme(this);
            PasswordBox.Focus();
        };
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // An empty entry keeps the dialog open.
        if (string.IsNullOrEmpty(PasswordBox.Password))
        {
            MessageBox.Show(this, "Please enter a password.", "Password Required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Password stays null unless this line runs, as after Cancel.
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
