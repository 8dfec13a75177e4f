/*
 * A Freezable holding one object in the Data dependency property for other bindings to read.
 */
using System.Windows;

namespace WelviRo;

/// <summary>
/// Carries a DataContext into places a Binding cannot otherwise reach, such as a DataTemplate.
/// Bind to the proxy's Data instead, and it resolves against the right DataContext.
/// </summary>
public sealed class BindingProxy : Freezable
{
    public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
        nameof(Data), typeof(object), typeof(BindingProxy));

    public object? Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    /// <summary>
    /// Freezable requires this factory and calls it when it copies the proxy.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new BindingProxy();
}
