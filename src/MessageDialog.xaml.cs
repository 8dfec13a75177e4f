/*
 * A modal message window. The constructor fills in the title and message and picks an icon glyph
 * and colour from the icon kind. The static Show opens the dialog owned by a given window and
 * blocks until OK closes it.
 */
using System.Windows;
using System.Windows.Media;
using ApiPayloads;

namespace WelviRo;

/// <summary>
/// Modal message box with an icon, a title and a message.
/// </summary>
public partial class MessageDialog : Window
{
    public MessageDialog(string title, string message, MessageDialogIcon icon = MessageDialogIcon.Information)
    {
        InitializeComponent();
        WindowHelper.a(this);
        // The title bar theme is applied on Loaded, once the window exists.
        Loaded += (_, _) =>
        {
            App.ApplyCurrentTitleBarTheme(this);
        };
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;

        // Information and Success take their brushes from resources, while Warning and Error use
        // fixed orange and red colours. An icon value outside these four leaves the icon blank.
        switch (icon)
        {
            case MessageDialogIcon.Information:
                IconText.Text = Resources2.UiStrings.axM();
                IconText.Foreground = (Brush)FindResource(Resources2.UiStrings.fh());
                break;
            case MessageDialogIcon.Success:
                IconText.Text = Resources2.UiStrings.axm();
                IconText.Foreground = (Brush)FindResource(Resources2.UiStrings.aUP());
                break;
            case MessageDialogIcon.Warning:
                IconText.Text = Resources2.UiStrings.axN();
                IconText.Foreground = new SolidColorBrush(Color.FromRgb(255, 149, 0));
                break;
            case MessageDialogIcon.Error:
                IconText.Text = Resources2.UiStrings.axn();
                IconText.Foreground = new SolidColorBrush(Color.FromRgb(255, 69, 58));
                break;
        }
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    public static void Show(Window owner, string title, string message, MessageDialogIcon icon = MessageDialogIcon.Information)
    {
        // Setting Owner lets the dialog centre over its owner, as its startup location asks.
        new MessageDialog(title, message, icon) { Owner = owner }.ShowDialog();
    }
}
