/*
 * Code-behind for a user control that exposes two dependency properties, a connection state
 * defaulting to Disconnected and an identity string defaulting to empty, so both can be set,
 * styled or bound from XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelviRo
{
    public partial class ConnectionStateIndicator : UserControl
    {
        public static readonly DependencyProperty StateProperty = DependencyProperty.Register(nameof(State), typeof(RemoteConnectionState), typeof(ConnectionStateIndicator), new PropertyMetadata(RemoteConnectionState.Disconnected));

        public static readonly DependencyProperty IdentityTextProperty = DependencyProperty.Register(nameof(IdentityText), typeof(string), typeof(ConnectionStateIndicator), new PropertyMetadata(string.Empty));

        public ConnectionStateIndicator()
        {
            InitializeComponent();
        }

        public RemoteConnectionState State
        {
            // Bindings and styles write through the dependency property system without calling
            // these setters, so logic added to a setter would not always run.
            get { return (RemoteConnectionState)GetValue(StateProperty); }
            set { SetValue(StateProperty, value); }
        }

        public string IdentityText
        {
            get { return (string)GetValue(IdentityTextProperty); }
            set { SetValue(IdentityTextProperty, value); }
        }
    }
}
