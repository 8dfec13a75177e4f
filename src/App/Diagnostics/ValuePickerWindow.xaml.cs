/*
 * One picker row: a fixed value and its count plus a checked flag whose changes are announced, so
 * both the grid binding and the picker's handler see them.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace App.Diagnostics
{
    internal sealed class CheckableValue : INotifyPropertyChanged
    {
        private bool _isChecked;
        public string Value { get; }
        public int Count { get; }
        public bool IsChecked
        {
            get => _isChecked;
            // Notifies on every set, even when the value is unchanged.
            set { _isChecked = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public CheckableValue(string value, int count)
        {
            Value = value;
            Count = count;
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
