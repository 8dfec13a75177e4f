using System.Collections.Generic;

namespace WelviRo;

/// <summary>
/// Sprint 56 (UX refinements): user preferences persisted to
/// %AppData%\WelviRo\settings.json and restored on next launch.
/// New fields should be added with sensible defaults so an older
/// settings file (missing the field) still loads cleanly.
/// </summary>
public sealed class UserSettings
{
    /// <summary>HL7 viewer rendering mode: the default table view or the
    /// plain-text view. Defaults to the table view.</summary>
    public Hl7ViewMode Hl7ViewMode { get; set; } = Hl7ViewMode.TableView;

    /// <summary>Whether the HL7 table view renders empty fields at all.
    /// Defaults false — most users only want populated fields; the raw
    /// text view exposes every position regardless.</summary>
    public bool ShowEmptyFields { get; set; }

    private AppTheme _theme;
    /// <summary>Active in-app theme; applied on startup.</summary>
    public AppTheme Theme { get => _theme; set => _theme = value; }

    private int _textSizePercent = 100;
    /// <summary>Global UI text-size multiplier (percent), adjusted live
    /// by Ctrl+MouseWheel / Ctrl+0 / Ctrl+- / Ctrl+=. Restored on
    /// startup so the size survives a restart.</summary>
    public int TextSizePercent { get => _textSizePercent; set => _textSizePercent = value; }

    private bool _rememberWindowPosition = true;
    /// <summary>F9 — when true, the persisted Window* fields are
    /// restored on next launch and saved on close. Off keeps every
    /// launch opening at the default size/position.</summary>
    public bool RememberWindowPosition { get => _rememberWindowPosition; set => _rememberWindowPosition = value; }

    /// <summary>Sprint 69: whether the Ribbon is collapsed at launch
    /// (Home/View lose their row, the document tab bar slides up).
    /// Toggled by Ctrl+F1; persisted; default expanded.</summary>
    public bool RibbonCollapsed { get; set; }

    private bool _restoreOpenFilesOnLaunch = true;
    /// <summary>"Restore previous session files" — when true, the files
    /// that were open on the last launch are reopened as tabs on startup
    /// (saved-file tabs only). Off keeps every launch starting empty.</summary>
    public bool RestoreOpenFilesOnLaunch { get => _restoreOpenFilesOnLaunch; set => _restoreOpenFilesOnLaunch = value; }

    private List<RestoredDocument> _lastSessionDocuments = new();
    /// <summary>Documents open at last close — saved-file tabs list their
    /// paths plus the "exclude ACKs" toggle; untitled (LIVE) tabs store
    /// their SAPU database path instead so their content is reloaded on
    /// the next launch.</summary>
    public List<RestoredDocument> LastSessionDocuments { get => _lastSessionDocuments; set => _lastSessionDocuments = value; }

    private bool _reopenUnsavedTabsOnce;
    /// <summary>"Reopen unsaved tabs on next launch" — one-shot request
    /// from the title-bar X button. When consumed at the next launch it
    /// re-reads the untitled (LIVE) databases regardless of
    /// RestoreOpenFilesOnLaunch. Cleared immediately after one launch.</summary>
    public bool ReopenUnsavedTabsOnce { get => _reopenUnsavedTabsOnce; set => _reopenUnsavedTabsOnce = value; }

    /// <summary>Returns true when there's anything stored that should be
    /// reopened on launch — either the persistent restore setting or the
    /// one-shot.</summary>
    public bool ShouldRestoreSession() => RestoreOpenFilesOnLaunch || ReopenUnsavedTabsOnce;

    /// <summary>Schema version of the LastSessionDocuments payload —
    /// written when we save. Used on next load to migrate from an older
    /// shape (e.g. v1 was a List&lt;string&gt;) forward to the current shape.</summary>
    public int LastSessionSchemaVersion { get; set; }

    /// <summary>F9 — saved screen position/size. 0,0 + width/height
    /// of default are "no value yet → leave window alone at launch".
    /// Maximized is captured as its own flag so un-maximizing on next
    /// session can restore the normal-state coordinates.</summary>
    public double WindowLeft { get; set; }
    public double WindowTop { get; set; }
    private double _windowWidth = 1200;
    public double WindowWidth { get => _windowWidth; set => _windowWidth = value; }
    private double _windowHeight = 800;
    public double WindowHeight { get => _windowHeight; set => _windowHeight = value; }
    private bool _windowMaximized;
    public bool WindowMaximized { get => _windowMaximized; set => _windowMaximized = value; }

    private bool _showRecentSearches;
    /// <summary>Whether the search box drops down the list of recent
    /// searches for the active tab. Defaults to off.</summary>
    public bool ShowRecentSearches { get => _showRecentSearches; set => _showRecentSearches = value; }

    /// <summary>Version-update state. The timer re-checks every hour;
    /// LastUpdateCheckDate is when we actually hit the version URL,
    /// and Result/Detail are the cached outcome so we can replay the
    /// "Update available — N hours ago" popup at Help-click time
    /// without re-fetching.</summary>
    public System.DateTime? LastUpdateNotificationDate { get; set; }
    public System.DateTime? LastUpdateCheckDate { get; set; }
    /// <summary>"UpdateAvailable", "UpToDate", or "Failed".</summary>
    public string LastUpdateCheckResult { get; set; }
    public string LastUpdateCheckDetail { get; set; }

    private bool _usageTelemetryEnabled = true;
    /// <summary>When true, WelviRo POSTs an anonymous daily active-user ping
    /// (device id + launch timestamp only; fire-and-forget, metadata only). Defaults to on. Togglable later in preferences.</summary>
    public bool UsageTelemetryEnabled { get => _usageTelemetryEnabled; set => _usageTelemetryEnabled = value; }

    /// <summary>WelviRo Viewer pane syntax colours. Stored as the
    /// brush's ToString() hex form ("#FF0000"). Null = use the built-in
    /// default for that field.</summary>
    public string SegmentNameColor { get; set; }
    public string DelimiterColor { get; set; }

    /// <summary>Last destination the user sent HL7 to from Preferences —
    /// seeded as the default host/port when the editor opens again so the
    /// user doesn't retype it on every send. Both null until the user has
    /// sent at least once.</summary>
    public string LastSendHost { get; set; }
    public int? LastSendPort { get; set; }

    /// <summary>Last HL7 spec version the user picked in the Viewer pane's
    /// lookup menu — remembered (and synced across tabs) so reopening a
    /// file presents the same version dictionary the user had selected
    /// last, instead of always defaulting to v2.2.</summary>
    public string Hl7LookupVersion { get; set; }
}

/// <summary>One open document tab captured at session save. Unchanged
/// long-standing fixes preserved here: Files stays a List&lt;string&gt; of
/// file paths (empty for untitled/LIVE tabs), DatabasePath points at the
/// tab's SAPU database, and Origin decides whether the tab is restored
/// as a saved file or as a reopened SAPU. New in this version: Source is
/// the tab's DocumentSourceInfo (Network/Kafka/SFTP/FTP/HTTP/Database) so
/// a remote-source tab is restored as its section header instead of being
/// silently dropped on the next launch.</summary>
public sealed class RestoredDocument
{
    public List<string> Files { get; set; } = new();
    public bool ExcludeAcks { get; set; }
    public bool WasActive { get; set; }
    public string DatabasePath { get; set; }
    public string Title { get; set; } = "WelviRo Viewer";
    public DocumentSourceInfo Source { get; set; }
    public string Origin { get; set; }
    /// <summary>Remote tabs: the remote's original full-file source list
    /// (SFTP/FTP paths or the HTTP URL). Files then holds the local cache
    /// the viewer actually loaded; a "Reload from source" needs this.</summary>
    public List<string> ExtraRemoteFiles { get; set; } = new();
    /// <summary>Combined pane only: every source file behind the tab,
    /// LOCAL and remote alike (remote entries rendered as their
    /// `sftp://` / `ssh://` / `kafka://` URIs). Files holds the locals;
    /// this holds the full set for restore.</summary>
    public List<string> AllFiles { get; set; } = new();
    /// <summary>Whether the tab's preference flags (row markers, column
    /// hints, name hints, code docs) diverge from the global — persisted
    /// so a per-document colour override survives a restart.</summary>
    public bool WasModified { get; set; }
}
