/*
 * Reports exceptions and UI-thread hangs, attaching a state snapshot of the main view model to
 * each report. Start stores the view model and flushes queued reports in the background. Unless a
 * debugger is attached, Start also runs a HangDetector on the dispatcher that captures snapshots
 * and submits them through App.Diagnostics. Report builds one report per exception and drops
 * repeats for one report kind. It keeps at most five distinct keys for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Threading;

namespace App.Diagnostics
{
    internal static class CrashReporter
    {
        private static readonly HashSet<string> s_reportedKeys = new HashSet<string>();
        private static WelviRo.MainViewModel s_main;
        private static HangDetector s_hangDetector;
        private const int MaxDistinctReports = 5;

        public static void Start(Dispatcher dispatcher, WelviRo.MainViewModel main)
        {
            try
            {
                s_main = main;
                WelviRo.App.Diagnostics.FlushQueuedInBackground();
                // With a debugger attached, Start only logs and returns, which leaves
                // s_hangDetector null, so Flush then does nothing.
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    WelviRo.AppLogger.Info(Resources2.UiStrings.aia());
                    return;
                }
                // The snapshot lambda reads s_main each time it runs rather than capturing the
                // argument.
                s_hangDetector = new HangDetector(dispatcher, () => WelviRo.DiagnosticState.CaptureSnapshot(s_main), WelviRo.App.Diagnostics.Submit, null, null, null, null);
                s_hangDetector.Start();
            }
            catch (Exception ex)
            {
                WelviRo.AppLogger.Info(Resources2.UiStrings.aiB() + ex.GetType().Name);
            }
        }

        public static void Flush()
        {
            try { s_hangDetector?.Stop(); } catch { }
        }

        public static void Report(string kind, Exception ex, bool wait)
        {
            if (ex == null) return;
            try
            {
                // Only this kind is deduplicated, keyed by the exception chain plus the throw-site
                // signature. Other kinds skip the check.
                if (kind == Resources2.UiStrings.S())
                {
                    string text = StackCapture.ExceptionChainNames(ex) + Resources2.UiStrings.aGc() + DescribeThrowSite(ex);
                    lock (s_reportedKeys)
                    {
                        // Once five keys are stored, both a sixth new key and a repeat of a stored
                        // key return without submitting. The set is never cleared.
                        if (s_reportedKeys.Count >= MaxDistinctReports || !s_reportedKeys.Add(text))
                        {
                            return;
                        }
                    }
                }

                WelviRo.DiagnosticReport diagnosticReport = WelviRo.DiagnosticReportService.CreateReport(kind, null);
                diagnosticReport.ExceptionType = StackCapture.ExceptionChainNames(ex);
                diagnosticReport.Stacks = StackCapture.DescribeException(ex);
                // If the snapshot fails, State stays unset and the report is still submitted.
                try { diagnosticReport.State = WelviRo.DiagnosticState.CaptureSnapshot(s_main); } catch { }
                if (wait)
                {
                    WelviRo.App.Diagnostics.SubmitAndWait(diagnosticReport, TimeSpan.FromSeconds(3.0));
                }
                else
                {
                    WelviRo.App.Diagnostics.Submit(diagnosticReport);
                }
            }
            catch
            {
            }
        }

        private static string DescribeThrowSite(Exception exception)
        {
            try
            {
                // Frame 0 is the method the exception was thrown from. An exception that was never
                // thrown has no frames, so the fallback string is returned.
                MethodBase methodBase = new System.Diagnostics.StackTrace(exception, false).GetFrame(0)?.GetMethod();
                return (methodBase == null) ? Resources2.UiStrings.al() : StackCapture.FormatMethodSignature(methodBase);
            }
            catch
            {
                return Resources2.UiStrings.al();
            }
        }
    }
}
