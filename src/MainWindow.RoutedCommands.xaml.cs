/*
 * Declares the window's routed commands, releases highlighting suppression when the splash
 * fallback timer fires, and restores saved session documents, raising a flag while restoring and
 * signalling completion whatever the outcome.
 */
using System.Windows.Input;

namespace WelviRo;

public partial class MainWindow
{
    public static readonly RoutedCommand NewDocumentCommand     = new();
    public static readonly RoutedCommand OpenHelpCommand        = new();
    public static readonly RoutedCommand RefreshRemoteCommand   = new();
    public static readonly RoutedCommand SaveCommand            = new();
    
    private void OnSplashSuppressionFallbackTick(object sender, EventArgs e)
    {
        ReleaseSyntaxHighlightSuppression();
    }
    
    private async void StartSessionRestore()
    {
        try
        {
            var settings = App.SettingsService.Load();
            // Returns early when restore is off or the list is empty; the finally block still
            // signals completion.
            if( !settings.ShouldRestoreSession() || settings.LastSessionDocuments.Count <= 0 )
            {
                return;
            }
            
            _sessionRestoreInProgress = true;
            await RestoreSessionAsync( settings.LastSessionDocuments );
        }
        catch( Exception ex )
        {
            AppLogger.Warn( "Session restore failed: " + AppLogger.Describe( ex ) );
        }
        finally
        {
            _sessionRestoreInProgress = false;
            // TrySetResult, not SetResult, so a second run does not throw once the signal is set.
            _sessionRestoreFinished.TrySetResult();
        }
    }
}
