/*
 * Manages the list of backup destinations and copies the sources to each one. Configured reads up
 * to four destinations from settings and places each by its Position. LoadCopyStates, MarkPending
 * and ApplyState track on each destination whether a copy is still owed, using timestamps so that
 * older results cannot overwrite newer requests. Run processes the destinations one after another.
 * One destination's failure does not stop the next. Run adds each outcome to a combined report and
 * calls back after each destination so the caller can feed it to ApplyState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

static class CopyBatch
{
    internal const int DestinationCount = 4;

    internal static List<CopyDestination> Configured(Settings settings)
    {
        // Drops null entries, invalid volume ids and system drive letters, then removes duplicate
        // volumes ignoring case, keeping the first of each.
        var values = new List<CopyDestination>((settings.Destinations ?? new List<CopyDestination>())
            .Where(item => item != null && LocalStorage.IsVolumeId(item.Volume) && !LocalStorage.IsSystemLetter(item.Disk))
            .GroupBy(item => item.Volume, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()));
        // The older single-destination fields are used only when no list entry survives the
        // filter.
        if (values.Count == 0 && LocalStorage.IsVolumeId(settings.Volume) && !LocalStorage.IsSystemLetter(settings.Disk))
            values.Add(new CopyDestination { Disk = settings.Disk, Volume = settings.Volume, Folder = settings.DestinationFolder });

        // Entries go to the slot given by their 1-based Position. An out-of-range Position or a
        // slot already taken sends the entry to overflow in list order. Example: Positions 2, 2, 0
        // give the first entry slot index 1, and the other two go to overflow.
        var ordered = new CopyDestination[DestinationCount];
        var overflow = new List<CopyDestination>();
        foreach (CopyDestination value in values)
        {
            int slot = value.Position - 1;
            if (slot >= 0 && slot < ordered.Length && ordered[slot] == null) ordered[slot] = value;
            else overflow.Add(value);
        }

        int next = 0;
        // Empty slots are filled from overflow in order, then every slot is renumbered 1-based.
        // Continuing the example, the result is the overflow entries at Positions 1 and 3 and the
        // first entry at 2. Overflow entries beyond the four slots are not returned.
        for (int index = 0; index < ordered.Length; index++)
        {
            if (ordered[index] == null && next < overflow.Count) ordered[index] = overflow[next++];
            // This writes Position back onto the same objects held in settings.Destinations.
            if (ordered[index] != null) ordered[index].Position = index + 1;
        }
        return ordered.Where(target => target != null).ToList();
    }

    internal static void LoadCopyStates(Settings settings)
    {
        // Version 0 marks settings not yet migrated. The global Pending flag moves to the
        // destination only when there is exactly one. The version is then set to 1, so this runs
        // once.
        if (settings.DestinationStateVersion != 0) return;
        if (settings.Pending && settings.Destinations.Count == 1)
            settings.Destinations[0].Pending = true;
        settings.DestinationStateVersion = 1;
    }

    /// <summary>
    /// Flags each destination as owing a copy and stamps it with time. A plain (non-image) request
    /// also clears any incremental-image request and its source list. ApplyState later ignores
    /// outcomes older than this stamp.
    /// </summary>
    internal static void MarkPending(
        IEnumerable<CopyDestination> destinations, long time, bool image = false)
    {
        foreach (CopyDestination destination in destinations)
        {
            destination.Pending = true;
            destination.ImagePending = image;
            if (!image)
            {
                destination.IncrementalImagePending = false;
                destination.PendingImageSources = null;
            }
            destination.CopyStateUtcTicks = time;
        }
    }

    /// <summary>
    /// Matches the outcome to a destination by volume and folder, ignoring case; a null folder
    /// equals an empty one. Returns false without changes when the outcome has no stamp, matches
    /// nothing, is older than the destination's stamp, or is a non-image result while an image copy
    /// is pending.
    /// </summary>
    internal static bool ApplyState(IEnumerable<CopyDestination> destinations, DestinationResult outcome)
    {
        if (outcome.StateUtcTicks <= 0) return false;
        CopyDestination profile = destinations.FirstOrDefault(item =>
            string.Equals(item.Volume, outcome.Volume, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(item.Folder ?? "", outcome.RelativeFolder ?? "",
                StringComparison.OrdinalIgnoreCase));
        if (profile == null || outcome.StateUtcTicks < profile.CopyStateUtcTicks ||
            (profile.Pending && profile.ImagePending && !outcome.IsVolumeImage))
            return false;
        profile.CopyStateUtcTicks = outcome.StateUtcTicks;
        // Pending stays set only when the outcome carries an error. ImagePending stays set only
        // when a failed outcome was itself an image copy.
        profile.Pending = outcome.Error != null;
        profile.ImagePending = profile.Pending && outcome.IsVolumeImage;
        if (!profile.ImagePending)
        {
            profile.IncrementalImagePending = false;
            profile.PendingImageSources = null;
        }
        return true;
    }

    /// <summary>
    /// Combined report for all destinations, plus the full (non-incremental) snapshots completed
    /// during this run.
    /// </summary>
    internal sealed class Result
    {
        public readonly Report Report = new Report();
        public readonly List<SnapshotRecord> Completed = new List<SnapshotRecord>();
    }

    /// <summary>
    /// locate turns a disk and volume into a path, or null when unavailable. makeBackup builds the
    /// copier for one destination from its index and the total count. prepare and disksOf fall back
    /// to LocalStorage helpers when null.
    /// </summary>
    internal static Result Run(CopyDestination[] destinations, string[] sources, bool incremental,
        IEnumerable<SnapshotRecord> completed, Func<string, string, string> locate,
        Func<CopyDestination, string, int, int, Backup> makeBackup,
        Func<string, string, string, IEnumerable<string>, string> prepare = null,
        Func<CopyDestination, string, uint[]> disksOf = null,
        Action<Result, DestinationResult> onDestination = null)
    {
        var result = new Result();
        result.Report.SourcePaths = sources.ToArray();
        // Baseline lookup uses only the snapshots known before the run; snapshots completed during
        // the run go to result.Completed instead.
        List<SnapshotRecord> existing = completed.ToList();
        var usedDisks = new HashSet<uint>();
        if (disksOf == null) disksOf = (profile, disk) => LocalStorage.PhysicalDisks(disk);
        if (prepare == null) prepare = LocalStorage.PrepareDestination;
        for (int index = 0; index < destinations.Length; index++)
        {
            CopyDestination destination = destinations[index];
            var outcome = new DestinationResult
            {
                Label = destination.ToString(),
                Volume = destination.Volume,
                RelativeFolder = destination.Folder
            };
            result.Report.Destinations.Add(outcome);
            Backup active = null;
            Report report = null;
            try
            {
                string target = locate(destination.Disk, destination.Volume);
                if (target == null) throw new IOException("Disque de destination indisponible.");
                // The shared-disk check applies only with several destinations. A destination's
                // disks are recorded before it is prepared, so they stay claimed even if that
                // destination fails later. Example: two volumes on physical disk 0 make the second
                // one fail.
                if (destinations.Length > 1)
                {
                    uint[] disks = disksOf(destination, target);
                    if (disks.Any(usedDisks.Contains))
                        throw new IOException("Ce volume partage un disque physique avec une destination précédente.");
                    usedDisks.UnionWith(disks);
                }
                string root = prepare(target, destination.Volume, destination.Folder, sources);
                // A null baseline means a full copy.
                string baseline = incremental
                    ? Backup.FindUpdateFolder(root, destination.Volume, sources, existing) : null;
                active = makeBackup(destination, target, index, destinations.Length);
                report = active.Run(root, sources, baseline);
                // Only a clean full copy (no baseline) is recorded as a snapshot usable by later
                // incremental runs.
                if (report.Notes.Any(note => note.Error)) outcome.Error = "Certains fichiers restent à copier.";
                else if (report.Baseline == null)
                    result.Completed.Add(new SnapshotRecord
                    {
                        Path = report.Destination,
                        Volume = destination.Volume,
                        Sources = sources
                    });
            }
            catch (OperationCanceledException)
            {
                // Cancellation becomes this destination's error and the loop moves on. Only the
                // four caught exception types are converted; any other exception leaves Run.
                outcome.Error = "Copie interrompue sur ce disque.";
            }
            catch (IOException fault)
            {
                outcome.Error = fault.Message;
            }
            catch (UnauthorizedAccessException fault)
            {
                outcome.Error = fault.Message;
            }
            catch (ArgumentException fault)
            {
                outcome.Error = fault.Message;
            }
            // After an exception, the copier's partial report still supplies the counts and notes
            // gathered so far.
            if (report == null && active != null) report = active.CurrentReport;
            if (report != null)
            {
                outcome.Path = report.Destination;
                outcome.Copied = report.Copied;
                outcome.Unchanged = report.Unchanged;
                outcome.Skipped = report.Skipped;
                result.Report.Copied += report.Copied;
                result.Report.Unchanged += report.Unchanged;
                result.Report.Skipped += report.Skipped;
                result.Report.CopiedFromSnapshot += report.CopiedFromSnapshot;
                // The combined report keeps the first destination path found, and a baseline only
                // when there is a single destination.
                if (result.Report.Destination == null) result.Report.Destination = report.Destination;
                if (destinations.Length == 1) result.Report.Baseline = report.Baseline;
                foreach (ReportLine note in report.Notes)
                    result.Report.Notes.Add(new ReportLine
                    {
                        Path = note.Path,
                        Time = note.Time,
                        Error = note.Error,
                        Reason = destinations.Length == 1
                            ? note.Reason
                            : outcome.Label + " · " + note.Reason
                    });
            }
            // Adds a summary error line only when no per-file error note already explains the
            // failure.
            if (outcome.Error != null &&
                (report == null || !report.Notes.Any(note => note.Error)))
                result.Report.Skip("", outcome.Label + " · " + outcome.Error, true);
            // The stamp is taken after the work finishes, so ApplyState can compare it with the
            // stamp set by MarkPending.
            outcome.StateUtcTicks = DateTime.UtcNow.Ticks;
            // The callback sees the running result after each destination, both successes and
            // failures.
            if (onDestination != null) onDestination(result, outcome);
        }
        return result;
    }
}
