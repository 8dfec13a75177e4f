using System.Windows;

namespace WelviRo;

public partial class MainWindow : Window
{
}
