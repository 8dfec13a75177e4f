/*
 * Holds one named manual-reset event and a one-shot thread-pool wait on it. When another process
 * opens the same event by name and sets it, the callback queues the supplied action onto the given
 * Dispatcher. Start must be called before a request can be seen, and StopListening releases both
 * the wait registration and the handle. The two static fields hold the single active pair.
 */
using System.Threading;
using System.Windows.Threading;

namespace WelviRo;

/// <summary>
/// Lets the Setup Wizard ask the *running* Control Center to close just before
/// the wizard replaces the program files. Both sides share a single named event
/// (<see cref="EventName"/>): the Control Center waits on it, the Wizard signals
/// it.
///
/// A named EventWaitHandle (unlike a named Mutex) has no owner thread, so a
/// listener thread can block on it for the life of the process. Nothing should
/// be signalling it in normal use, so the Control Center is unaffected when no
/// event arrives.
/// </summary>
public static class InstallerCloseListener
{
    /// <summary>
    /// The system-wide name of the close-request event. "Local\" keeps it
    /// per logon session so unrelated users on the same box cannot signal
    /// each other's Control Center.
    /// </summary>
    public const string EventName = @"Local\WelviRo.InstallerCloseRequest";

    /// <summary>
    /// Kept so the handle stays alive while the wait is registered and StopListening can dispose
    /// it.
    /// </summary>
    private static EventWaitHandle? _event;
    private static RegisteredWaitHandle? _waiter;

    /// <summary>
    /// Creates the event and starts a background wait. When the event is
    /// signalled, <paramref name="onRequest"/> is invoked on the Dispatcher.
    /// </summary>
    public static bool Start(Dispatcher dispatcher, Action onRequest)
        => StartListening(dispatcher, onRequest, EventName);

    internal static bool StartListening(Dispatcher dispatcher, Action onRequest, string eventName)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(onRequest);

        try
        {
            // Not signalled initially, manual reset.
            _event = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);
            // With executeOnlyOnce the callback runs at most once, and with manual reset the event
            // stays set after the first signal.
            _waiter = ThreadPool.RegisterWaitForSingleObject(
                _event,
                callBack: (_, _) =>
                {
                    // Hop to the UI thread before touching any control.
                    try { dispatcher.BeginInvoke(onRequest); }
                    catch (Exception ex) { AppLogger.Warn("Could not dispatch installer close request: " + AppLogger.Describe(ex)); }
                },
                state: null,
                millisecondsTimeOutInterval: Timeout.Infinite, // block until signalled
                executeOnlyOnce: true);
            // True means the wait is registered, not that a request has arrived.
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Could not start installer close listener: " + AppLogger.Describe(ex));
            return false;
        }
    }

    /// <summary>Cancels the wait and releases the event handle.</summary>
    internal static void StopListening()
    {
        // The wait is unregistered before the handle it watches is disposed, and each step
        // swallows its own exception so both fields are always cleared.
        try { _waiter?.Unregister(null); } catch { }
        try { _event?.Dispose(); } catch { }
        _waiter = null;
        _event = null;
    }
}
