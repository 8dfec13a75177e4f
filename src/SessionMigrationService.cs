/*
 * Moves session databases and the activity timeline database out of the legacy temp root into
 * permanent storage at startup. MigrateFromLegacyTempRoot runs the two migrations independently
 * and only logs a failure. For sessions, PlanMoves turns each recorded path into database, -wal
 * and -shm move pairs. MigrateDocuments then either retargets a path whose file already sits at
 * the new location, or moves the files with TryMoveFile and rewrites DatabasePath. TryMoveFile
 * falls back to copy then delete when a plain move throws.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace WelviRo;

/// <summary>
/// Migre les artefacts créés par les versions antérieures du programme.
///
/// • Sessions : elles vivaient dans <see cref="AppPaths.LegacyTempRoot"/>.
///   Elles sont désormais dans <see cref="AppPaths.SessionsDirectory"/>.
/// • Journal d'activité (la Timeline) : il vivait dans
///   <see cref="AppPaths.LegacyTempRoot"/>. Il est désormais dans
///   <see cref="AppPaths.ActivityTimelineDbPath"/>.
///
/// Les échecs sont journalisés sans interrompre le démarrage.
/// </summary>
public static class SessionMigrationService
{
    /// <summary>
    /// Calcule les déplacements à effectuer pour ramener les bases présentes
    /// dans <paramref name="oldRoot"/> vers <paramref name="newRoot"/>. Seuls
    /// les chemins réellement situés sous <paramref name="oldRoot"/> sont
    /// considérés.
    /// </summary>
    public static IReadOnlyList<(string From, string To)> PlanMoves(IEnumerable<string> databasePaths, string oldRoot, string newRoot)
    {
        // Each accepted path adds three entries in a fixed order: the database, then -wal, then
        // -shm. Callers rely on index 0 being the database. For example, oldRoot/s1.db with
        // newRoot N gives (oldRoot/s1.db, N/s1.db), then the -wal and -shm pairs.
        var moves = new List<(string, string)>();
        foreach (var rawPath in databasePaths)
        {
            if (string.IsNullOrWhiteSpace(rawPath)) continue;

            string full;
            // A path that GetFullPath rejects is skipped instead of failing the whole plan.
            try { full = Path.GetFullPath(rawPath); } catch { continue; }

            if (!IsUnderFolder(full, oldRoot)) continue;

            // Only the file name is kept, so files in subfolders of oldRoot land directly in
            // newRoot.
            var target = Path.Combine(newRoot, Path.GetFileName(full));
            moves.Add((full, target));
            moves.Add((full + "-wal", target + "-wal"));
            moves.Add((full + "-shm", target + "-shm"));
        }
        return moves;
    }

    private static bool IsUnderFolder(string path, string folder)
    {
        try
        {
            var normalizedFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The trailing separator stops a sibling folder such as "Root2" from matching "Root",
            // and the folder itself does not count as under itself. The comparison ignores case.
            // path is expected to be full already.
            return path.StartsWith(normalizedFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static void MigrateFromLegacyTempRoot(UserSettingsService settingsService)
    {
        // Each step has its own try, so the timeline migration still runs when session migration
        // throws.
        try { MigrateSessions(settingsService); }
        catch (Exception ex)
        {
            AppLogger.Warn("Session migration failed : " + AppLogger.Describe(ex));
        }

        try { MigrateActivityTimeline(); }
        catch (Exception ex)
        {
            AppLogger.Warn("Activity timeline migration failed : " + AppLogger.Describe(ex));
        }
    }

    private static void MigrateSessions(UserSettingsService settingsService)
    {
        var settings = settingsService.Load();
        var lastDocs = settings.LastSessionDocuments;
        // With no recorded documents, nothing is saved.
        if (lastDocs is null || lastDocs.Count == 0) return;

        // The callback saves the same settings object whose documents MigrateDocuments changes.
        // Each migrated path is therefore written as soon as it changes, not only at the end.
        MigrateDocuments(lastDocs, AppPaths.LegacyTempRoot, AppPaths.SessionsDirectory,
                         () => settingsService.Save(settings));
    }

    /// <summary>
    /// Déplace les bases de session de <paramref name="docs"/> du dossier
    /// <paramref name="oldRoot"/> vers <paramref name="newRoot"/> en mettant à
    /// jour <see cref="RestoredDocument.DatabasePath"/>. Retourne <c>true</c> si
    /// au moins une base a été migrée.
    ///
    /// Idempotent : une base déjà présente dans la nouvelle cible mais encore
    /// référencée à l'ancienne emplacement est rattrapée sans dupliquer.
    /// </summary>
    internal static bool MigrateDocuments(
        IEnumerable<RestoredDocument> docs,
        string oldRoot,
        string newRoot,
        Action? onDocMigrated = null)
    {
        bool changed = false;
        foreach (var doc in docs)
        {
            // Each document is planned alone, so moves[0] is always its own database file.
            if (doc is null || string.IsNullOrWhiteSpace(doc.DatabasePath)) continue;

            // An empty plan means the path is not under oldRoot, and the document is left as it
            // is.
            var moves = PlanMoves(new[] { doc.DatabasePath }, oldRoot, newRoot);
            if (moves.Count == 0) continue; // ne pointe plus du tout dans l'ancienne racine

            // Cas 1 : l'ancien fichier a disparu mais la cible existe déjà.
            // On rattrape les settings.
            if (!File.Exists(moves[0].From))
            {
                // Here only the recorded path changes and nothing is moved. If neither the old
                // file nor the new one exists, the document keeps its old path.
                if (File.Exists(moves[0].To))
                {
                    doc.DatabasePath = moves[0].To;
                    changed = true;
                    onDocMigrated?.Invoke();
                    AppLogger.Info($"Session retargetée vers la nouvelle racine: {Path.GetFileName(moves[0].To)}");
                }
                continue;
            }

            // Cas 2 : vraie migration (ancien fichier → nouvelle cible).
            if (TryMoveFile(moves[0].From, moves[0].To))
            {
                // Companion files move only after the main database has moved. Their failures are
                // ignored and do not stop the retarget. If the main move fails, the document keeps
                // its old path, so the next start tries again.
                foreach (var (from, to) in moves.Skip(1))
                    if (File.Exists(from)) TryMoveFile(from, to);

                doc.DatabasePath = moves[0].To;
                changed = true;
                onDocMigrated?.Invoke();
                AppLogger.Info($"Session migrée vers la nouvelle racine: {Path.GetFileName(moves[0].To)}");
            }
        }

        // Returns true when any document was retargeted or moved.
        return changed;
    }

    /// <summary>
    /// Résout un chemin de base de session tel qu'enregistré par une version
    /// antérieure : retourne <paramref name="recordedPath"/> s'il existe encore,
    /// sinon une base portant le même nom dans <paramref name="probeDirectory"/>
    /// (par défaut <see cref="AppPaths.SessionsDirectory"/>). Retourne
    /// <c>null</c> si aucune des deux ne permet de retrouver la base.
    /// </summary>
    public static string? ResolveSessionDatabasePath(string? recordedPath, string? probeDirectory = null)
    {
        // A recorded path that still exists wins, even outside the probe directory. Otherwise only
        // its file name is looked up there. Invalid path characters give null.
        if (string.IsNullOrWhiteSpace(recordedPath)) return null;
        try
        {
            if (File.Exists(recordedPath)) return recordedPath;
            var probed = Path.Combine(probeDirectory ?? AppPaths.SessionsDirectory, Path.GetFileName(recordedPath));
            return File.Exists(probed) ? probed : null;
        }
        catch { return null; }
    }

    private static void MigrateActivityTimeline()
    {
        var legacyDb = Path.Combine(AppPaths.LegacyTempRoot, "activity-timeline.db");
        var newDb = AppPaths.ActivityTimelineDbPath;
        // Nothing happens when the new database already exists, so an existing timeline is never
        // overwritten and later starts do nothing.
        if (!File.Exists(legacyDb) || File.Exists(newDb)) return;

        if (TryMoveFile(legacyDb, newDb))
        {
            // Les fichiers -wal/-shm si la base n'a pas été fermée proprement.
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                if (File.Exists(legacyDb + suffix))
                    TryMoveFile(legacyDb + suffix, newDb + suffix);
            }
            AppLogger.Info("Timeline d'activité migrée vers le stockage persistant.");
        }
    }

    /// <summary>
    /// Déplace le fichier en conservant un repli de copie/suppression pour les
    /// déplacements inter-volume ou les verrous actifs.
    /// </summary>
    private static bool TryMoveFile(string from, string to)
    {
        try
        {
            File.Move(from, to);
            return true;
        }
        catch (Exception firstEx)
        {
            // This is captured before copying, so a copy failure deletes only a target this
            // attempt created, never one that was already there.
            bool targetExisted = File.Exists(to);
            try
            {
                // Because overwrite is false, the fallback never replaces an existing target; Copy
                // throws instead.
                File.Copy(from, to, overwrite: false);
                try { File.Delete(from); return true; }
                catch (Exception deleteEx)
                {
                    // The copy worked but the source could not be deleted. Removing the copy keeps
                    // the file in one place, and false keeps the caller pointing at the source.
                    TryDelete(to);
                    AppLogger.Warn($"File move fallback skipped for {Path.GetFileName(from)} : " + AppLogger.Describe(deleteEx));
                    return false;
                }
            }
            catch (Exception copyEx)
            {
                if (!targetExisted) TryDelete(to);
                AppLogger.Warn($"File move failed for {Path.GetFileName(from)} : {AppLogger.Describe(firstEx)}; then copy failed: {AppLogger.Describe(copyEx)}");
                return false;
            }
        }
    }

    private static void TryDelete(string path)
    {
        // Best effort: any failure is swallowed, because this runs only while another failure is
        // being handled.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
