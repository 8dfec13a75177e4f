namespace WelviRo;

/// <summary>
/// Release changelog entries shown in the Help > About window.
/// Add a new entry at the top of the list when shipping a new version.
/// </summary>
public static class Changelog
{
    /// <summary>
    /// All release entries, ordered newest-first.
    /// </summary>
    public static IReadOnlyList<ChangelogEntry> Entries { get; } = new List<ChangelogEntry>
    {
        new(
            Version: "1.0.31",
            ReleaseDate: "2026-02-05",
            Title: "Dynamic Encoding Characters, Changelog Viewer, and PHI Fix",
            Changes:
            [
                new(ChangeType.Improved, "HL7 encoding characters (component ^, repetition ~, escape \\, subcomponent &) are now dynamically extracted from MSH-2 instead of being hardcoded, allowing proper parsing of messages with non-standard encoding characters"),
                new(ChangeType.Added, "Changelog tab in Help > About showing version history with release notes"),
                new(ChangeType.Added, "Clickable version list to browse historical changes with color-coded change type indicators"),
                new(ChangeType.Fixed, "Raw message display now properly refreshes after PHI removal to show the anonymized message")
            ]),
        new(
            Version: "1.0.30",
            ReleaseDate: "2026-02-05",
            Title: "Self-Update Fix",
            Changes:
            [
                new(ChangeType.Fixed, "Self-update was failing because the download file stream was not closed before hash verification")
            ]),
        new(
            Version: "1.0.29",
            ReleaseDate: "2026-02-04",
            Title: "Fix Self-Update File Lock Detection",
            Changes:
            [
                new(ChangeType.Fixed, "Self-update file lock detection now properly captures the locking process during retries, before the lock is released")
            ]),
        new(
            Version: "1.0.28",
            ReleaseDate: "2026-02-03",
            Title: "Preserve Filter Order",
            Changes:
            [
                new(ChangeType.Improved, "Filters are now displayed in the order they were applied (most recent on the right)")
            ]),
        new(
            Version: "1.0.27",
            ReleaseDate: "2026-02-02",
            Title: "Add Include Checked Button & Improved Update Error Messages",
            Changes:
            [
                new(ChangeType.Added, "Include Checked button in Unique Values window - filters to show only messages containing the checked values"),
                new(ChangeType.Improved, "Added icons to Include and Exclude buttons in Unique Values window for visual clarity"),
                new(ChangeType.Improved, "File lock error messages during self-update now identify which process has the lock")
            ]),
        new(
            Version: "1.0.26",
            ReleaseDate: "2026-02-01",
            Title: "Fix Update Download File Lock During Hash Verification",
            Changes:
            [
                new(ChangeType.Fixed, "Update download error when antivirus scanner locks the installer file during SHA256 hash verification - now retries up to 10 times with 500ms delays")
            ]),
        new(
            Version: "1.0.25",
            ReleaseDate: "2026-01-30",
            Title: "Search Highlighting, Filtered Export, and Unique Values Fixes",
            Changes:
            [
                new(ChangeType.Added, "Search match highlighting - yellow highlight overlay on all search match occurrences in raw message display for both All Messages and This Message search modes, with orange highlight on the current match"),
                new(ChangeType.Added, "Theme-aware highlight colors (yellow/orange for light theme, gold/dark orange for dark theme)"),
                new(ChangeType.Fixed, "Save and Save As now export only the filtered results when filters are active (search query, message type, field filters, advanced search) instead of exporting all messages"),
                new(ChangeType.Fixed, "Tab tooltip now shows the new file path after Save As instead of the original filename"),
                new(ChangeType.Fixed, "Unique values now operates only on the currently filtered dataset instead of scanning all messages when filters are active"),
                new(ChangeType.Fixed, "Progress bar count now reflects the filtered message count instead of the total unfiltered count")
            ]),
        new(
            Version: "1.0.22",
            ReleaseDate: "2026-01-27",
            Title: "Inline Data Types, Sub-Component Parsing, and Repeating Segment Fixes",
            Changes:
            [
                new(ChangeType.Added, "Data type displayed inline next to field values in tree view in muted text (e.g., CWE - Coded with Exceptions)"),
                new(ChangeType.Added, "Sub-component parsing - fields containing & (sub-component separator) are broken down into named child nodes in tree and table views"),
                new(ChangeType.Added, "Sub-component names resolved via nHAPI reflection; falls back to HD naming convention for primitive types"),
                new(ChangeType.Added, "Unique values and field filters work at the sub-component level"),
                new(ChangeType.Fixed, "Find Unique Values now returns values from all instances of repeating segments (e.g., all OBX-3 values, not just the first OBX)"),
                new(ChangeType.Fixed, "Field filters now correctly match against all instances of repeating segments"),
                new(ChangeType.Fixed, "Submenu popups (Recent Files, Recent Folders) no longer overlap the parent menu"),
                new(ChangeType.Fixed, "Update Available window buttons no longer cut off when release notes text is long"),
                new(ChangeType.Fixed, "Multiple Update Available windows no longer stack up during long sessions")
            ]),
        new(
            Version: "1.0.20",
            ReleaseDate: "2026-01-24",
            Title: "Memory Optimization, HL7 Grammar Improvements, and Auto-Update",
            Changes:
            [
                new(ChangeType.Changed, "Constant-memory import - messages inserted one at a time, preventing memory growth regardless of file size"),
                new(ChangeType.Changed, "Commits every 50 messages and triggers GC to release memory promptly"),
                new(ChangeType.Changed, "Large messages (>100KB) trigger immediate commit + aggressive GC to prevent memory buildup"),
                new(ChangeType.Changed, "Reduced SQLite cache from 50MB to 20MB and changed temp storage for lower RAM footprint"),
                new(ChangeType.Fixed, "Progress bar now shows accurate progress during import"),
                new(ChangeType.Changed, "Pre-scans files to count actual messages for precise progress"),
                new(ChangeType.Changed, "Import and Preparing messages for searching phases each show 0-100% independently"),
                new(ChangeType.Changed, "Added 50ms debounce for row selection - fast scrolling no longer triggers excessive database loads"),
                new(ChangeType.Changed, "Increased parsed message cache from 5 to 10 entries for smoother scrolling"),
                new(ChangeType.Changed, "Added memory cleanup when PDF viewer window closes"),
                new(ChangeType.Fixed, "Tab tooltip now correctly shows server name and remote path for multi-file downloads"),
                new(ChangeType.Fixed, "Segments and fields now appear in the order they occur in actual transactions"),
                new(ChangeType.Fixed, "Fields are now properly grouped by segment - no more interleaving"),
                new(ChangeType.Fixed, "Segment ordering uses relative position within messages for correct order"),
                new(ChangeType.Added, "Clicking a segment in Segment Details scrolls Field Details to that segment"),
                new(ChangeType.Added, "Right-click context menu on Segment Details to Show messages containing this segment"),
                new(ChangeType.Added, "Up/Down arrow buttons added to all scrollbars"),
                new(ChangeType.Added, "License window now shows app version in title bar"),
                new(ChangeType.Added, "Automatic periodic update checking while app is running (hourly)"),
                new(ChangeType.Changed, "Update notifications limited to once per day"),
                new(ChangeType.Changed, "Eliminated lag when toggling View > Resources")
            ]),
        new(
            Version: "1.0.19",
            ReleaseDate: "2026-01-22",
            Title: "Field Location Tooltip, Memory Optimization, and Search Improvements",
            Changes:
            [
                new(ChangeType.Added, "Field location tooltip when hovering over raw HL7 message (shows field like OBR-6 or PID-5.2)"),
                new(ChangeType.Added, "Recent searches dropdown - click in search box to see recent searches (session-only, up to 10 entries)"),
                new(ChangeType.Added, "Setting to toggle recent searches dropdown visibility (Settings > Show recent searches)"),
                new(ChangeType.Added, "Max Len column in HL7 Structure window showing maximum observed length for each field"),
                new(ChangeType.Added, "Tree/table view now syncs when navigating between matches in This Message search"),
                new(ChangeType.Improved, "PDFs now render at full resolution (4x scale) for crisp, sharp text"),
                new(ChangeType.Improved, "Import progress shows processed count (removed unreliable estimate for gzip files)"),
                new(ChangeType.Improved, "Dramatically reduced RAM usage (66% reduction) for files with embedded PDFs"),
                new(ChangeType.Improved, "Major performance improvement when parsing messages with large embedded PDFs (1MB+)"),
                new(ChangeType.Improved, "Open PDF button moved to its own column in Table View for better visibility"),
                new(ChangeType.Fixed, "Open PDF button now appears in Table View for OBX-5 fields (previously only in Tree View)"),
                new(ChangeType.Fixed, "Progress bar shows correct percentage during Preparing messages for searching phase"),
                new(ChangeType.Fixed, "Gzip files now correctly import all messages (fixed streaming issue)"),
                new(ChangeType.Fixed, "Cancelling a large file import no longer leaves an empty tab visible"),
                new(ChangeType.Fixed, "Filter on this field from unique values now correctly filters messages"),
                new(ChangeType.Fixed, "Recent searches dropdown now hides when opening any menu (File, Edit, etc.)"),
                new(ChangeType.Fixed, "Next/previous match buttons now correctly highlight text in raw message"),
                new(ChangeType.Fixed, "Field location tooltip no longer appears when mouse is over scrollbar")
            ]),
        new(
            Version: "1.0.18",
            ReleaseDate: "2026-01-20",
            Title: "PHI Removal Improvements and Remote File Fixes",
            Changes:
            [
                new(ChangeType.Improved, "FTP download now uses streaming with real-time progress reporting instead of loading entire file into memory"),
                new(ChangeType.Improved, "Download progress uses file size from directory listing for accurate progress bar and byte display"),
                new(ChangeType.Improved, "Network speed indicator uses smoothed averaging to prevent flickering during brief I/O pauses"),
                new(ChangeType.Improved, "Recent remote files now show download progress bar with bytes transferred"),
                new(ChangeType.Changed, "Download and Load button is now hidden until a file is selected"),
                new(ChangeType.Fixed, "Cancelling a remote file download or import no longer leaves an empty tab"),
                new(ChangeType.Fixed, "Cancelling a recent remote file download no longer crashes the app"),
                new(ChangeType.Fixed, "Mouse scroll wheel now works in the raw HL7 message panel"),
                new(ChangeType.Improved, "PHI removal now uses format-preserving anonymization for all PID fields - only data values are replaced, never field structure"),
                new(ChangeType.Fixed, "Phone number (PID-13, PID-14) anonymization now replaces data in correct XTN components"),
                new(ChangeType.Fixed, "Email addresses in XTN phone fields are now properly anonymized"),
                new(ChangeType.Fixed, "SSN (PID-19) now preserves format (dashes, spaces) - only digits are replaced"),
                new(ChangeType.Fixed, "Driver's License (PID-20) preserves alphanumeric pattern and component structure"),
                new(ChangeType.Fixed, "Birth Place (PID-23) preserves format (city, state, country structure)"),
                new(ChangeType.Fixed, "Patient ID/MRN (PID-3, PID-4) preserves component structure and alphanumeric patterns"),
                new(ChangeType.Fixed, "Patient Name (PID-5) preserves case (uppercase/lowercase/title case) and empty components"),
                new(ChangeType.Fixed, "Patient Address (PID-11) only replaces components that have data, preserving empty components"),
                new(ChangeType.Improved, "All ID fields (policy numbers, account numbers) preserve alphanumeric patterns during PHI removal"),
                new(ChangeType.Added, "Installer now detects if WelviRo is running and prompts to close it before installation")
            ]),
        new(
            Version: "1.0.15",
            ReleaseDate: "2026-01-07",
            Title: "Dark Mode, Table View, and Settings Window",
            Changes:
            [
                new(ChangeType.Added, "Dark Mode with full theme support across all windows, dialogs, and controls"),
                new(ChangeType.Added, "Table View option for viewing HL7 messages as a flat table with Field, Name, Data Type, and Value columns"),
                new(ChangeType.Added, "Settings window (Edit > Settings) with theme selection, view mode, and display options"),
                new(ChangeType.Added, "Data type tooltips on Tree View field nodes (e.g., HD - Hierarchic Designator)"),
                new(ChangeType.Added, "Segment descriptions in Tree View (e.g., MSH - Message Header)"),
                new(ChangeType.Added, "Right-click context menu in Table View with Edit, Search, Filter, and Copy options"),
                new(ChangeType.Changed, "Eliminated white flash on application startup with smooth dark splash transition"),
                new(ChangeType.Changed, "Improved Tree View hierarchy with component indentation and field headers"),
                new(ChangeType.Changed, "Remote files in Recent Files menu now show as host:path format"),
                new(ChangeType.Fixed, "MSH-2 (Encoding Characters) no longer incorrectly parsed as components"),
                new(ChangeType.Fixed, "Settings window title bar now respects dark theme")
            ]),
        new(
            Version: "1.0.14",
            ReleaseDate: "2026-01-06",
            Title: "TCP Receive, Recent Files, and PHI Remover improvements",
            Changes:
            [
                new(ChangeType.Added, "Recent Files submenu showing last 10 opened files with persistence across sessions"),
                new(ChangeType.Added, "Receive HL7 messages via TCP (File > Transmission > Receive) with configurable port and ACK responses"),
                new(ChangeType.Added, "Disk space monitoring during TCP receive with 30% warning and 10% critical thresholds"),
                new(ChangeType.Fixed, "Import License button now visible when network error messages are displayed"),
                new(ChangeType.Changed, "License window height auto-adjusts to content with scrolling for overflow"),
                new(ChangeType.Changed, "PHI Remover now uses character names from The Matrix and Star Wars"),
                new(ChangeType.Changed, "Better progress feedback during PHI removal search index rebuild")
            ]),
        new(
            Version: "1.0.12",
            ReleaseDate: "2026-01-02",
            Title: "Drag & Drop, ACK Filtering, and EULA",
            Changes:
            [
                new(ChangeType.Added, "Drag and drop support for importing HL7 files and folders"),
                new(ChangeType.Added, "HL7 file validation - non-HL7 files are now skipped with notification"),
                new(ChangeType.Added, "ACK message detection - option to exclude ACKs during import"),
                new(ChangeType.Added, "End User License Agreement (EULA) displayed during installation"),
                new(ChangeType.Fixed, "Filter on this value now works correctly after using Show messages from HL7 Structure"),
                new(ChangeType.Changed, "Improved HL7 Structure context menu wording for clarity")
            ]),
        new(
            Version: "1.0.10",
            ReleaseDate: "2025-12-31",
            Title: "Tab Loading Fix",
            Changes:
            [
                new(ChangeType.Fixed, "Open Local Files and Connect Remote now load into existing empty tab instead of creating a new one")
            ]),
        new(
            Version: "1.0.9",
            ReleaseDate: "2025-12-31",
            Title: "PHI Remover Improvements",
            Changes:
            [
                new(ChangeType.Fixed, "New tab (+) button now properly disabled when empty tabs exist"),
                new(ChangeType.Changed, "Improved PHI remover with explicit field targeting"),
                new(ChangeType.Changed, "PID-5 patient names now replaced with realistic fake names"),
                new(ChangeType.Changed, "PID-3 MRN numbers replaced while preserving ID type codes"),
                new(ChangeType.Changed, "PID-8 sex field now swaps M to F and F to M"),
                new(ChangeType.Changed, "PID-11 addresses replaced with fake addresses in XAD format"),
                new(ChangeType.Added, "PV1-19 visit number now anonymized")
            ]),
        new(
            Version: "1.0.8",
            ReleaseDate: "2025-12-31",
            Title: "License Registration Menu",
            Changes:
            [
                new(ChangeType.Added, "Register menu item under Help for license activation"),
                new(ChangeType.Added, "Import License File option for offline activation behind firewalls")
            ]),
        new(
            Version: "1.0.7",
            ReleaseDate: "2025-12-31",
            Title: "Improved Update Experience",
            Changes:
            [
                new(ChangeType.Added, "Feature carousel with fade animation during update download"),
                new(ChangeType.Added, "Admin tool to send release notification emails to all users"),
                new(ChangeType.Changed, "Improved update dialog with better text visibility and larger fonts")
            ]),
        new(
            Version: "1.0.6",
            ReleaseDate: "2025-12-31",
            Title: "Offline License Activation",
            Changes:
            [
                new(ChangeType.Added, "Offline license activation via Import License File for users behind corporate firewalls"),
                new(ChangeType.Added, "License file (.lic) now included as email attachment when license is assigned"),
                new(ChangeType.Changed, "Improved error messages when corporate firewall or proxy blocks license verification")
            ]),
    };
}
