/*
 * Logs a warning, once per distinct call path, when database code runs on the WPF dispatcher
 * thread. WarnIfOffThread returns at once off that thread. On it, it builds a stack trace past
 * itself and its caller and hands it to FirstAppFrame. FirstAppFrame picks the first frame from
 * this assembly and, when that frame is inside a database owner, adds the nearest application
 * caller outside them. AppMethodName turns compiler-generated lambda and state-machine names into
 * readable ones, and reported paths are kept in the shared Seen set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using WelviRo;

namespace ApiPayloads;

/// <summary>
/// Detects database calls (<see cref="SqliteRepository"/>, <see cref="FacilityIndex"/>) made on the window's
/// thread and reports each distinct call path to the application log (<see cref="AppLogger"/>) as a
/// non-blocking warning.
/// </summary>
internal static class DispatcherViolationReporter
{
    internal const string ThreadViolationMessage = "Database used on the window's thread";

    /// <summary>
    /// IsDatabaseOwner compares exact types, so subclasses of these are not matched.
    /// </summary>
    private static readonly Type[] DatabaseOwners = new[] { typeof(SqliteRepository), typeof(FacilityIndex) };

    /// <summary>
    /// A snapshot of the distinct call paths reported so far.
    /// </summary>
    internal static IReadOnlyCollection<string> ReportedSoFar
    {
        get
        {
            lock (Seen)
            {
                // The copy is taken under the lock, so callers can enumerate it while new paths
                // are still being added.
                return new List<string>(Seen);
            }
        }
    }

    /// <summary>
    /// When called on the application's dispatcher thread, logs a warning naming the first application frame
    /// of the calling stack, once per distinct call path.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void WarnIfOffThread()
    {
        try
        {
            var d = Application.Current?.Dispatcher;
            // A null Application.Current (no WPF application) or a call from a background thread
            // means there is nothing to report.
            if (d == null || !d.CheckAccess())
                return; // not on the window's UI thread — nothing to confine
            // The two skipped frames are this method and its direct caller; NoInlining keeps this
            // method as a real frame so that the count of two holds.
            string p = FirstAppFrame(new StackTrace(2));
            lock (Seen)
            {
                // The path is recorded before logging, so a Warn call that throws is swallowed by
                // the catch below and that path is not reported again.
                if (!Seen.Add(p))
                    return; // already reported — once per distinct call path
            }
            AppLogger.Warn(
                "[main-thread db call] " + p + ", invoked on the UI thread; the call does not belong on the UI thread and " +
                "will freeze the program for its duration" +
                ". Move it into a Task.Run/BackgroundWork so the application stays responsive.");
        }
        catch
        {
            // best-effort, non-blocking
        }
    }

    private static bool IsDatabaseOwner(Type t)
    {
        foreach (var o in DatabaseOwners)
        {
            if (t == o) return true;
        }

        return false;
    }

    /// <summary>
    /// Walks the stack (innermost first) and returns the first application frame. When that frame belongs to a
    /// database owner, the next application frame outside the database owners is appended as its caller.
    /// Returns <c>"&lt;unknown&gt;"</c> when the stack has no application frame.
    /// </summary>
    private static string FirstAppFrame(StackTrace st)
    {
        // Example: the frames SqliteRepository.Query, SqliteRepository.Run, OrdersView.Load give
        // "SqliteRepository.Query -> called from OrdersView.Load" plus the fixed suffix.
        // Database-owner frames after the first are skipped, and if no outside caller follows, the
        // first frame is returned alone.
        string firstAppFrame = null;
        foreach (StackFrame f in st.GetFrames())
        {
            MethodBase mb = f.GetMethod();
            Type dt = mb != null ? mb.DeclaringType : null;
            if (mb == null || dt == null)
                continue;

            // A lambda or async/iterator state machine is declared in a nested type;
            // the outermost declaring type is the user's class.
            Type owner = dt;
            while (owner.DeclaringType != null)
            {
                owner = owner.DeclaringType;
            }

            if (owner.Assembly != typeof(DispatcherViolationReporter).Assembly)
                continue; // a framework/runtime frame

            string frameName = AppMethodName(dt, owner, mb.Name);
            if (firstAppFrame == null)
            {
                firstAppFrame = frameName;
                if (!IsDatabaseOwner(owner))
                    return firstAppFrame; // the direct call is our code — nothing to explain further
            }
            else if (!IsDatabaseOwner(owner))
            {
                return firstAppFrame + " -> called from " + frameName + " — the direct caller is a named lambda or iterator within it";
            }
        }

        return firstAppFrame ?? "<unknown>";
    }

    /// <summary>
    /// A readable app method name: the outermost type's name followed by the method name, where a
    /// compiler-generated nested type (closure, state machine) contributes the name in its angle brackets
    /// and otherwise a compiler-generated method name is reduced the same way.
    /// </summary>
    private static string AppMethodName(Type dt, Type owner, string mbName)
    {
        // A nested closure or state-machine type yields its bracketed name; otherwise the method
        // name is unwrapped. For example, a "<>c" closure under OrdersView with method
        // "<Load>b__0_0" gives "OrdersView.Load".
        string g = dt != owner ? ExtractBracketedName(dt.Name) : null;
        if (g == null)
            g = ExtractBracketedName(mbName) ?? mbName;
        string methodName = owner.Name + "." + g;
        return methodName;
    }

    internal static string ExtractBracketedName(string name)
    {
        // Requires a leading '<' and at least one character before the first '>': "<Load>b__0"
        // gives "Load", while "<>c" and "Load" give null.
        if (!name.StartsWith('<') || name.IndexOf('>') <= 1)
            return null;
        return name.Substring(1, name.IndexOf('>') - 1);
    }

    /// <summary>
    /// Ordinal set of paths already reported, which is also the lock object for every read and
    /// write of it.
    /// </summary>
    private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);
}
