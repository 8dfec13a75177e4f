/*
 * Overrides of the ComboBox hooks share private fields. Opening the list saves one selection/text
 * pair, which closing restores when an Escape flag is set. A wheel event while closed saves
 * another pair, which undoes selection changes until a queued dispatcher callback clears the wheel
 * flag.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;


namespace WelviRo;

/// <summary>Profile chooser that guards against accidental profile changes.
///
///  * While closed, arrow keys and Page keys open the drop-down instead of stepping the selection.
///  * While closed, the mouse wheel cannot change the selection: any change it causes is reverted
///    at once inside SelectionChanged, before it can be observed.
///  * The selection and text are cached when the drop-down opens; pressing Escape while it is
///    open restores them when it closes.</summary>
public sealed class ProfileNameComboBox : ComboBox
{
    protected override void OnDropDownOpened(EventArgs e)
    {
        _dropDownSelection = SelectedItem;
        _dropDownText = Text;
        // Each open session starts with no pending cancel.
        _isCancelling = false;
        base.OnDropDownOpened(e);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Key.Next and Key.Prior are Page Down and Page Up; returning before base keeps ComboBox
        // from stepping the selection.
        if (!IsDropDownOpen && e.Key is Key.Up or Key.Down or Key.Next or Key.Prior)
        {
            IsDropDownOpen = true;
            e.Handled      = true;
            return;
        }
        if (IsDropDownOpen && e.Key == Key.Escape)
        {
            // Base still handles Escape and closes the list, so OnDropDownClosed performs the
            // restore.
            _isCancelling = true;
        }
        base.OnPreviewKeyDown(e);
    }

    protected override void OnDropDownClosed(EventArgs e)
    {
        if (_isCancelling)
        {
            _isCancelling   = false;
            SelectedItem    = _dropDownSelection;
            Text            = _dropDownText;
        }
        base.OnDropDownClosed(e);
    }

    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        if (!IsDropDownOpen)
        {
            _isWheelStepping    = true;
            _wheelSelection     = SelectedItem;
            _wheelText          = Text;
            // Input priority lets the flag outlive the selection change this wheel event triggers,
            // then clears it.
            Dispatcher.BeginInvoke(new Action(ClearWheelMode), DispatcherPriority.Input);
            e.Handled           = true;
        }
        base.OnPreviewMouseWheel(e);
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        if (_isRestoring)
        {
            return;
        }
        // Returning without calling base means SelectionChanged listeners never see a wheel-driven
        // change.
        if (_isWheelStepping && !IsDropDownOpen)
        {
            _isRestoring = true;
            try
            {
                // These assignments raise SelectionChanged again; _isRestoring makes that nested
                // call return at once.
                SelectedItem = _wheelSelection;
                Text         = _wheelText;
            }
            finally
            {
                _isRestoring = false;
            }
            return;
        }
        base.OnSelectionChanged(e);
    }

    private void ClearWheelMode() => _isWheelStepping = false;

    private object? _dropDownSelection;
    private string  _dropDownText = "";
    private bool    _isCancelling;
    private bool    _isWheelStepping;
    private object? _wheelSelection;
    private string  _wheelText = "";
    private bool    _isRestoring;
}
