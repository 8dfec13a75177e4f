/*
 * Holds one page's number, its size and its rendered bitmap, and notifies bindings when the bitmap
 * changes.
 */
using System.ComponentModel;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace WelviRo;

public sealed class PdfPage : INotifyPropertyChanged
{
    private BitmapSource? _image;

    public PdfPage(int number, double width, double height)
    {
        Number = number;
        Width = width;
        Height = height;
    }

    public int Number { get; }
    public double Width { get; }
    public double Height { get; }
    public BitmapSource? Image
    {
        get => _image;
        // Setting the same bitmap again raises nothing. A new bitmap raises a change for Image and
        // for one more property.
        set { if (ReferenceEquals(_image, value)) return; _image = value; Notify(); Notify(Resources2.UiStrings.axq()); }
    }
    /// <summary>
    /// Setting Image back to null marks the page as not rendered again.
    /// </summary>
    public bool IsRendered => _image != null;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
