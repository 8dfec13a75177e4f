/*
 * Turns the own process's state into bounded text for diagnostic reports. CaptureStacks opens a
 * ClrMD snapshot of the current process through OpenDataTarget and walks its live managed threads,
 * with the diagnosed thread first. It formats each frame through FormatFrame, TryGetOwnerType and
 * FormatParameterList, then appends the StackDumper output, and the thread text only gets the part
 * of MaxTextLength that this output leaves. DescribeException and AppendException walk an
 * exception and its inner exceptions recursively with reflection, formatting each frame through
 * FormatMethodSignature and FormatType. All paths share the same count, depth and length limits,
 * and a failure inside a capture is written into the text instead of being thrown.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using WelviRo;
using Microsoft.Diagnostics.Runtime;

namespace App.Diagnostics;

/// <summary>
/// Bounded stack capture and formatting primitives for the unresponsive-UI watchdog
/// (<see cref="HangDetector"/>) and the unhandled-exception path. Live threads are read from
/// a ClrMD snapshot of the own process; exceptions are walked frame by frame.
/// </summary>
internal static class StackCapture
{
    // Limits that bound stack capture and exception walking.
    internal const int MaxThreadCount = 64;
    /// <summary>
    /// Per-thread and per-exception frame cap; both walkers write a marker line in place of the
    /// 61st frame and stop there.
    /// </summary>
    internal const int MaxFrameCount = 60;
    /// <summary>
    /// Character budget for one captured text; CaptureStacks splits it between the thread section
    /// and the process stack dump.
    /// </summary>
    internal const int MaxTextLength = 280_000;
    /// <summary>
    /// OpenDataTarget makes at most MaxRetries attempts, sleeping RetryDelayMs times the attempt
    /// number between them.
    /// </summary>
    internal const int MaxRetries = 3;
    internal const int RetryDelayMs = 100;

    /// <summary>
    /// Bounded, structured stack set of the managed threads (the diagnosed thread first),
    /// followed by the current process stack dump.
    /// </summary>
    public static string CaptureStacks(int diagnosticThreadId)
    {
        var processStack = Truncate(StackDumper.DumpCurrentProcessStack());
        // The thread section gets only the budget the dump leaves: with a 30,000-character dump it
        // is cut to 250,000 characters, and the dump is appended after it.
        return CaptureStacks(diagnosticThreadId, Math.Max(0, MaxTextLength - processStack.Length)) + processStack;
    }

    private static string CaptureStacks(int diagnosticThreadId, int maxChars)
    {
        var structureBuilder = new StringBuilder();
        try
        {
            using var dataTarget = OpenDataTarget();
            // Only the first CLR found in the snapshot is inspected.
            var version = dataTarget.ClrVersions.FirstOrDefault();
            if (version is null)
            {
                return Resources2.UiStrings.aJF();
            }

            using var runtime = version.CreateRuntime();
            // Sort key 0 puts the diagnosed thread first, then the others by id: with diagnosed id
            // 1 and live threads 5, 1 and 3, the order is 1, 3, 5.
            var threads = runtime.Threads
                .Where(static thread => thread.IsAlive)
                .OrderBy(thread => thread.ManagedThreadId == diagnosticThreadId ? 0 : 1)
                .ThenBy(static thread => thread.ManagedThreadId)
                .ToList();
            var threadCount = 0;
            foreach (var thread in threads)
            {
                // Limits are checked before each thread, so the last thread written may push the
                // text past maxChars; the Truncate call at the end cuts it back.
                if (threadCount >= MaxThreadCount || structureBuilder.Length >= maxChars)
                {
                    break;
                }

                var frames = new List<string>();
                foreach (var frame in thread.EnumerateStackTrace())
                {
                    if (frames.Count >= MaxFrameCount)
                    {
                        frames.Add(Resources2.UiStrings.aiZ());
                        break;
                    }

                    string frameText;
                    var method = frame.Method;
                    // When ClrMD gives no type for the method, the owner type is parsed from the
                    // method's signature text.
                    var typeName = method?.Type?.Name ?? TryGetOwnerType(method?.Signature, method?.Name);
                    if (method is not null && typeName is not null)
                    {
                        frameText = Resources2.UiStrings.aJG() + FormatFrame(typeName, method.Name, method.Signature);
                    }
                    else
                    {
                        // Frames without a resolvable method keep ClrMD's frame name, or the frame
                        // kind when there is no name.
                        frameText = Resources2.UiStrings.aJf() + (frame.FrameName ?? frame.Kind.ToString());
                    }

                    frames.Add(frameText);
                }

                // Threads with no resolved managed frame are skipped and do not count toward
                // MaxThreadCount; the test relies on the prefix given to resolved frames above.
                if (!frames.Any(static f => f.StartsWith(Resources2.UiStrings.aJG(), StringComparison.Ordinal)))
                {
                    continue;
                }

                structureBuilder.Append(Resources2.UiStrings.aJg()).Append(thread.ManagedThreadId);
                if (thread.ManagedThreadId == diagnosticThreadId)
                {
                    structureBuilder.Append(Resources2.UiStrings.aJH());
                }

                if (thread.IsFinalizer)
                {
                    structureBuilder.Append(Resources2.UiStrings.aJh());
                }

                structureBuilder.Append('\n');
                foreach (var frame in frames)
                {
                    structureBuilder.Append(frame).Append('\n');
                }

                threadCount++;
            }
        }
        catch (Exception ex)
        {
            // A failure keeps the threads already written and appends only the exception's type
            // name.
            structureBuilder.Append(Resources2.UiStrings.aJI()).Append(ex.GetType().FullName).Append(Resources2.UiStrings.aiv());
        }

        return Truncate(structureBuilder.ToString(), maxChars);
    }

    /// <summary>
    /// The exception's own managed stack and those of its inner exceptions, bounded.
    /// </summary>
    public static string DescribeException(Exception exception)
    {
        var structureBuilder = new StringBuilder();
        try
        {
            AppendException(structureBuilder, Resources2.UiStrings.aJi(), exception, 0);
        }
        catch (Exception ex)
        {
            structureBuilder.Append(Resources2.UiStrings.aJJ()).Append(ex.GetType().FullName).Append(Resources2.UiStrings.aiv());
        }

        return Truncate(structureBuilder.ToString(), MaxTextLength);
    }

    /// <summary>
    /// Type-name chain of the exception and its inner exceptions.
    /// </summary>
    public static string ExceptionChainNames(Exception exception)
    {
        var chain = new List<string>();
        // At most six names, matching the six levels AppendException descends (depth 0 through 5).
        for (var e = exception; e != null && chain.Count < 6; e = e.InnerException)
        {
            chain.Add(e.GetType().FullName ?? e.GetType().Name);
        }

        return string.Join(Resources2.UiStrings.aJj(), chain);
    }

    private static void AppendException(StringBuilder structureBuilder, string label, Exception exception, int depth)
    {
        // Recursion stops past depth 5, or once the shared builder has reached MaxTextLength; the
        // final Truncate in DescribeException trims any overshoot.
        if (depth > 5 || structureBuilder.Length >= MaxTextLength)
        {
            return;
        }

        structureBuilder.Append(Resources2.UiStrings.aJK()).Append(label).Append(' ').Append(exception.GetType().FullName).Append('\n');
        // Frames come from the exception's own captured trace, without file and line information.
        var frames = new System.Diagnostics.StackTrace(exception, false).GetFrames();
        var written = 0;
        foreach (var sf in frames)
        {
            // The pre-increment makes the 61st frame write the marker, so at most 60 frame lines
            // appear.
            if (++written > MaxFrameCount)
            {
                structureBuilder.Append(Resources2.UiStrings.aJk());
                break;
            }

            var m = sf.GetMethod();
            if (m == default(System.Reflection.MethodBase))
            {
                structureBuilder.Append(Resources2.UiStrings.aJL());
            }
            else
            {
                structureBuilder.Append(Resources2.UiStrings.aJG()).Append(FormatMethodSignature(m)).Append('\n');
            }
        }

        // An AggregateException walks up to five of its InnerExceptions. Its InnerException
        // property is the first of those, so following it as well would print that exception
        // twice.
        if (exception is AggregateException ag)
        {
            foreach (var inner in ag.InnerExceptions.Take(5))
            {
                AppendException(structureBuilder, Resources2.UiStrings.aJl(), inner, depth + 1);
            }
        }
        else if (exception.InnerException is not null)
        {
            AppendException(structureBuilder, Resources2.UiStrings.aJl(), exception.InnerException, depth + 1);
        }
    }

    internal static string FormatMethodSignature(System.Reflection.MethodBase method)
    {
        var declType = method.DeclaringType;
        // Methods without a declaring type get the same placeholder that FormatFrame uses for a
        // missing method name.
        var typeName = declType is null ? Resources2.UiStrings.fu() : FormatType(declType);

        // GetParameters() can fail when the signature metadata is absent; fall back to an
        // empty list so a diagnostic capture never crashes the app.
        string[] paramTypes;
        try
        {
            paramTypes = method.GetParameters().Select(static p => FormatType(p.ParameterType)).ToArray();
        }
        catch
        {
            paramTypes = [];
        }

        return typeName + Resources2.UiStrings.ay() + method.Name + Resources2.UiStrings.aJM() +
               string.Join(Resources2.UiStrings.aK(), paramTypes) + Resources2.UiStrings.ai();
    }

    private static string FormatType(Type type)
    {
        // By-reference and pointer types are unwrapped one level, so an Int32& parameter prints as
        // System.Int32.
        if (type.IsByRef || type.IsPointer)
        {
            type = type.GetElementType() ?? type;
        }

        if (type.IsGenericParameter)
        {
            return type.Name;
        }

        // Constructed generics print as their definition, so List<int> becomes
        // System.Collections.Generic.List`1 and type arguments stay out of the text.
        if (type.IsGenericType && !type.IsGenericTypeDefinition)
        {
            type = type.GetGenericTypeDefinition();
        }

        return type.FullName ?? type.Name;
    }

    /// <summary>
    /// The take parameter lets a caller supply the snapshot factory; by default it snapshots and
    /// attaches to the current process.
    /// </summary>
    internal static Microsoft.Diagnostics.Runtime.DataTarget OpenDataTarget(
        Func<Microsoft.Diagnostics.Runtime.DataTarget>? take = null)
    {
        // Taking the snapshot can fail transiently; retry a few times over a short window.
        take ??= static () => Microsoft.Diagnostics.Runtime.DataTarget.CreateSnapshotAndAttach(Environment.ProcessId);
        for (var attempt = 1;; attempt++)
        {
            try
            {
                return take();
            }
            catch (InvalidOperationException) when (attempt < MaxRetries)
            {
                // Only InvalidOperationException is retried. After the first failure it waits 100
                // ms and after the second 200 ms; on a third failure the filter is false and the
                // exception reaches the caller.
                Thread.Sleep(RetryDelayMs * attempt);
            }
        }
    }

    internal static string FormatFrame(string typeName, string? methodName, string? signature)
    {
        var name = string.IsNullOrEmpty(methodName) ? Resources2.UiStrings.fu() : methodName;
        var parameterList = Resources2.UiStrings.al();
        if (!string.IsNullOrEmpty(signature))
        {
            // The parameter text lies between the first '(' and the last ')': for M(System.Int32,
            // System.String) it is 'System.Int32, System.String'. Without a valid pair the default
            // parameter list is kept.
            var open = signature!.IndexOf('(');
            var close = signature.LastIndexOf(')');
            if (open >= 0 && close > open)
            {
                parameterList = FormatParameterList(signature.Substring(open + 1, close - open - 1));
            }
        }

        return typeName + Resources2.UiStrings.ay() + name + Resources2.UiStrings.aJM() + parameterList + Resources2.UiStrings.ai();
    }

    internal static string? TryGetOwnerType(string? signature, string? methodName)
    {
        if (string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(methodName))
        {
            return null;
        }

        // A '(' at index 0, or none at all, leaves no owner prefix, so null is returned.
        var paren = signature!.IndexOf('(');
        if (paren <= 0)
        {
            return null;
        }

        var withoutArgs = signature.AsSpan(0, paren);
        var suffix = Resources2.UiStrings.ay() + methodName;
        // The text before '(' must end with the separator plus method name and be longer than
        // both, so the candidate owner is never empty. The candidate is returned only when
        // OwnerTypeRegex matches it.
        if (withoutArgs.Length <= suffix.Length || !withoutArgs.EndsWith(suffix.AsSpan(), StringComparison.Ordinal))
        {
            return null;
        }

        var candidate = withoutArgs[..^suffix.Length].ToString();
        return !OwnerTypeRegex.IsMatch(candidate) ? null : candidate;
    }

    private static readonly Regex OwnerTypeRegex = new(
        Resources2.UiStrings.aJN(),
        RegexOptions.Compiled);

    internal static string FormatParameterList(string text)
    {
        var builder = new StringBuilder(text.Length);
        // Characters inside angle brackets, nested ones included, are dropped so that commas in
        // generic arguments do not split a parameter: 'List<Dictionary<K, V>>, Int32' becomes
        // 'List, Int32'. A '>' with no open '<' is ignored.
        var depth = 0;
        foreach (var c in text)
        {
            if (c == '<')
            {
                depth++;
            }
            else if (c == '>')
            {
                if (depth > 0)
                {
                    depth--;
                }
            }
            else if (depth == 0)
            {
                builder.Append(c);
            }
        }

        // Empty pieces are removed, so an empty parameter text yields an empty list.
        var parts = builder.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return string.Join(Resources2.UiStrings.aK(), parts.Select(StripReferenceSuffix));
    }

    private static string StripReferenceSuffix(string typeName)
    {
        // Removes six characters when the name ends with the resource suffix, then any trailing
        // '&' or '*' markers.
        var stripped = typeName.EndsWith(Resources2.UiStrings.BEP(), StringComparison.Ordinal)
            ? typeName.Substring(0, typeName.Length - 6)
            : typeName;
        return stripped.TrimEnd('&', '*').Trim();
    }

    private static string Truncate(string value, int maxChars = MaxTextLength)
    {
        // The marker is appended after cutting, so a truncated result is longer than maxChars by
        // the marker's length.
        return value.Length <= maxChars
            ? value
            : value[..maxChars] + Resources2.UiStrings.aJm();
    }

}
