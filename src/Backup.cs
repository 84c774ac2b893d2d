/*
 * Copies selected files and folders into a timestamped folder on a backup disk, or refreshes an
 * existing one, and records skips and errors in a Report. Run validates the disk and picks or
 * checks the target folder. CollectSources then walks each source through Scan into a flat list of
 * JobFile entries whose Relative paths start with a unique top-level name. Each file is opened by
 * OpenForCopy, which falls back to the LockedReader while the file stays locked; in update mode it
 * is compared by Unchanged, then written to a temporary file and renamed into place. The Progress,
 * Space and Snapshot delegates are invoked by Run without null checks. A fresh run without errors
 * leaves a hidden profile marker that FindUpdateFolder later uses to find the same folder again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// One scanned entry. Input is the source path as given, Relative is its path inside the backup
/// folder, and Length is the file size at scan time (0 for directories). Directory is set only for
/// empty folders, which Run recreates instead of copying.
/// </summary>
class JobFile
{
    public string Input, Relative;
    public bool Directory, WholeVolume;
    public long Length;
}

/// <summary>
/// One note in a Report. Error marks a failure, and Run writes the profile marker only when no note
/// has Error set.
/// </summary>
public class ReportLine
{
    public string Path, Reason;

    /// <summary>
    /// Time itself is left out of XML. SerializedTime carries it as a round-trip string in an
    /// element named Time, keeping the offset.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public DateTimeOffset Time;

    public bool Error, Information;

    [System.Xml.Serialization.XmlElement("Time")]
    public string SerializedTime
    {
        get => Time.ToString("o", CultureInfo.InvariantCulture);
        set
        {
            // A string that does not parse leaves Time at its current value instead of throwing
            // during deserialization.
            if (
                DateTimeOffset.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var parsed
                )
            )
                Time = parsed;
        }
    }
}

/// <summary>
/// Per-run summary that Run fills and returns. CurrentReport exposes the same instance while the
/// run is in progress.
/// </summary>
public class Report
{
    public int Copied,
        Updated,
        Skipped,
        Unchanged,
        CopiedFromSnapshot,
        CopiedViaBackupAccess,
        ReusedImages,
        NewImages;
    public string Destination, Baseline, ImageSource;
    public bool IsIncrementalImage;
    public bool IsVolumeImage, Stopped;
    public string[] SourcePaths;
    public List<ReportLine> Notes = new List<ReportLine>();
    public List<DestinationResult> Destinations = new List<DestinationResult>();

    /// <summary>
    /// Each skip counts once in Skipped and adds a timestamped note. Pass error true for failures,
    /// since error notes block the profile marker.
    /// </summary>
    public void Skip(string path, string why, bool error = false)
    {
        Skipped++;
        Notes.Add(
            new ReportLine
            {
                Path = path,
                Reason = why,
                Time = DateTimeOffset.Now,
                Error = error,
            }
        );
    }
}

class Backup
{
    /// <summary>
    /// Attributes that keep an entry out of an ordinary folder backup. Whole-volume sources drop
    /// Hidden and System from this set; see IsExcluded.
    /// </summary>
    const FileAttributes Excluded =
        FileAttributes.ReparsePoint
        | FileAttributes.Offline
        | FileAttributes.Hidden
        | FileAttributes.System;
    /// <summary>
    /// MoveFileEx flags: replace an existing target, and return only after the move has been
    /// flushed to disk.
    /// </summary>
    const int MoveReplaceExisting = 0x1, MoveWriteThrough = 0x8;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetDiskFreeSpaceEx(
        string folder,
        out ulong available,
        out ulong total,
        out ulong free
    );

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool MoveFileEx(string existing, string replacement, uint flags);

    /// <summary>
    /// New backup folders are named Prefix plus the creation time in DateFormat. FindUpdateFolder
    /// still recognizes folders that start with LegacyPrefix. Because the format is fixed-width,
    /// ordinal text order matches time order.
    /// </summary>
    public const string Prefix = "CopyTrail ", LegacyPrefix = "Sillage ", DateFormat = "yyyy-MM-dd_HH-mm-ss-fff";
    /// <summary>
    /// Name of the hidden file at a backup folder's root that holds ProfileId(sources).
    /// CollectSources reserves this name so no source entry can take it.
    /// </summary>
    const string ProfileMarker = ".sillage-profile";
    /// <summary>
    /// Progress receives a label and a percentage from 0 to 100. Space receives the destination
    /// folder and a byte count, and returns false to cancel; Run also calls it with 0 as a
    /// checkpoint. Snapshot is called once with each freshly created backup folder.
    /// </summary>
    public Action<string, int> Progress;
    public Func<string, long, bool> Space;
    public Action<string> Snapshot;
    public byte[] FolderIcon;
    /// <summary>
    /// When true, files under 4 MiB are flushed only to the OS cache. Larger files, and every file
    /// when this is false, are flushed through to disk.
    /// </summary>
    public bool UseWriteCache = true;
    public Report CurrentReport { get; private set; }

    /// <summary>
    /// Opens a file that normal reading cannot reach because it is locked, and returns a readable
    /// stream plus a write time that Unchanged compares with UTC write times. ReadLockedFile, when
    /// set, replaces the ShadowReads default used by Run.
    /// </summary>
    internal delegate Stream LockedReader(string path, out DateTime modified);
    internal LockedReader ReadLockedFile;

    /// <summary>
    /// Returns the bytes available to the caller on the volume holding folder. A trailing backslash
    /// is forced because the API takes a directory in that form, and the unsigned result is capped
    /// at long.MaxValue.
    /// </summary>
    public static long FreeSpace(string folder)
    {
        if (
            !GetDiskFreeSpaceEx(
                folder.TrimEnd('\\') + "\\",
                out ulong available,
                out ulong _,
                out ulong _
            )
        )
            throw new IOException("Impossible de mesurer l’espace libre sur " + folder);
        return available > long.MaxValue ? long.MaxValue : (long)available;
    }

    /// <summary>
    /// True when path lies inside parent, ignoring case. The appended backslash stops sibling
    /// prefixes from matching: C:\Data2\x is not under C:\Data, while C:\Data\x is.
    /// </summary>
    public static bool Under(string path, string parent)
    {
        string full = Path.GetFullPath(parent).TrimEnd('\\') + "\\";
        return Path.GetFullPath(path).StartsWith(full, StringComparison.OrdinalIgnoreCase);
    }

    public static void CheckPath(string path) => LocalStorage.CheckPath(path);
    /// <summary>
    /// Reports and JobFile entries keep plain paths; file-system calls pass them through this
    /// conversion first.
    /// </summary>
    static string Native(string path) => LocalStorage.ExtendedPath(path);

    /// <summary>
    /// For a whole-volume source only reparse points and offline files are skipped, so hidden and
    /// system files on the volume are still copied.
    /// </summary>
    internal static bool IsExcluded(FileAttributes attributes, bool wholeVolume)
    {
        FileAttributes ignored = wholeVolume
            ? FileAttributes.ReparsePoint | FileAttributes.Offline
            : Excluded;
        return (attributes & ignored) != 0;
    }

    /// <summary>
    /// Walks path depth-first, adding one JobFile per file and one per empty directory; relative
    /// mirrors path below the source's unique entry name. Sync folders and excluded entries are
    /// skipped with a plain note. I/O and access errors become error notes for that entry only, and
    /// the walk continues with its siblings.
    /// </summary>
    static void Scan(
        string path,
        string relative,
        List<JobFile> files,
        Report report,
        bool wholeVolume
    )
    {
        try
        {
            if (LocalStorage.IsSyncPath(path))
            {
                report.Skip(path, "dossier synchronisé");
                return;
            }
            FileAttributes attributes = File.GetAttributes(Native(path));
            if (IsExcluded(attributes, wholeVolume))
            {
                report.Skip(
                    path,
                    wholeVolume
                        ? "lien ou fichier hors ligne"
                        : "masqué, système, lien ou fichier hors ligne"
                );
                return;
            }
            if ((attributes & FileAttributes.Directory) == 0)
            {
                files.Add(
                    new JobFile
                    {
                        Input = path,
                        Relative = relative,
                        Length = new FileInfo(Native(path)).Length,
                        WholeVolume = wholeVolume,
                    }
                );
                return;
            }
            // Children come back in converted form, so only their names are reused and joined onto
            // the plain path.
            string[] children = Directory.GetFileSystemEntries(Native(path));
            // Without this entry an empty folder would leave no trace in the backup.
            if (children.Length == 0)
                files.Add(
                    new JobFile
                    {
                        Input = path,
                        Relative = relative,
                        Directory = true,
                        WholeVolume = wholeVolume,
                    }
                );
            foreach (string child in children)
                Scan(
                    Path.Combine(path, Path.GetFileName(child)),
                    Path.Combine(relative, Path.GetFileName(child)),
                    files,
                    report,
                    wholeVolume
                );
        }
        catch (IOException problem)
        {
            report.Skip(path, problem.Message, true);
        }
        catch (UnauthorizedAccessException problem)
        {
            report.Skip(path, problem.Message, true);
        }
    }

    /// <summary>
    /// Builds the job list for all sources. A source that LocalStorage rejects is noted as an error
    /// and skipped. An exception from validate is not caught here and aborts the whole collection;
    /// Run relies on this to refuse a destination that overlaps a source.
    /// </summary>
    internal static List<JobFile> CollectSources(
        string[] sources,
        Report report,
        Action<string> validate = null
    )
    {
        List<JobFile> files = new List<JobFile>();
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ProfileMarker,
        };
        foreach (string source in sources)
        {
            try
            {
                LocalStorage.ValidateSource(source);
            }
            catch (IOException problem)
            {
                report.Skip(source, problem.Message, true);
                continue;
            }
            catch (UnauthorizedAccessException problem)
            {
                report.Skip(source, problem.Message, true);
                continue;
            }
            validate?.Invoke(source);
            string root = Path.GetPathRoot(source);
            // A source equal to its own root, such as D:\, counts as a whole volume. It gets the
            // relaxed exclusion rules and an entry name built from the drive, so D:\ gives Disque
            // D.
            bool volume = source.TrimEnd('\\').Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            string entry = volume
                ? "Disque " + root.TrimEnd('\\', ':').Replace('\\', '-')
                : Path.GetFileName(source.TrimEnd('\\'));
            // Duplicate names get a counter, compared without case: two sources named Photos map
            // to Photos and Photos (2), and a third maps to Photos (3).
            string unique = entry;
            for (int copy = 2; !names.Add(unique); copy++)
                unique = entry + " (" + copy + ")";
            Scan(source, unique, files, report, volume);
        }
        return files;
    }

    /// <summary>
    /// Applies the full exclusion mask whether or not the path is a whole volume.
    /// File.GetAttributes throws if path does not exist.
    /// </summary>
    internal static bool SourceExcluded(string path) =>
        (File.GetAttributes(path) & Excluded) != 0;

    /// <summary>
    /// Fingerprints the source list. The paths are uppercased, joined with NUL and hashed with
    /// SHA-256, which gives a 44-character Base64 string. Order matters, so the same sources listed
    /// in a different order give a different id.
    /// </summary>
    internal static string ProfileId(string[] sources)
    {
        using (SHA256 sha = SHA256.Create())
            return Convert.ToBase64String(
                sha.ComputeHash(
                    Encoding.UTF8.GetBytes(
                        string.Join("\0", sources.Select(path => path.ToUpperInvariant()))
                    )
                )
            );
    }

    /// <summary>
    /// Names are sorted by the text after their prefix, newest first: the fixed-width DateFormat
    /// sorts by date as ordinal text. A folder with a marker matches only if the marker holds this
    /// profile id. A folder without a marker matches only if a base record with the same volume and
    /// the same sources, in the same order, names it. Unreadable folders are ignored, and null
    /// means no match.
    /// </summary>
    public static string FindUpdateFolder(
        string disk,
        string volume,
        string[] sources,
        IEnumerable<SnapshotRecord> records
    )
    {
        string id = ProfileId(sources);
        // Only the folder name of each record's path is kept, since folders on disk are matched by
        // name.
        HashSet<string> trackedNames = new HashSet<string>(
            records
                .Where(record => record.Base == null && record.Volume == volume && record.Sources != null && record.Sources.SequenceEqual(sources, StringComparer.OrdinalIgnoreCase))
                .Select(record => Path.GetFileName(record.Path)),
            StringComparer.OrdinalIgnoreCase
        );
        // Both prefixes are merged into one list and sorted by the date part alone, so a legacy
        // folder newer than a current one is still tried first.
        foreach (
            string directory in Directory.EnumerateDirectories(
                    Native(disk),
                    Prefix + "*"
                )
                .Concat(
                    Directory.EnumerateDirectories(
                        Native(disk),
                        LegacyPrefix + "*"
                    )
                )
                .OrderByDescending(
                    path => Path.GetFileName(path).Substring(
                        Path.GetFileName(path).StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ? Prefix.Length : LegacyPrefix.Length
                    ),
                    StringComparer.Ordinal
                )
        )
        {
            // Rebuilt from the plain disk path so the folder returned is not in converted form.
            string child = Path.Combine(disk, Path.GetFileName(directory));
            string name = Path.GetFileName(child);
            string prefix = name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
                ? Prefix
                : LegacyPrefix;
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;
            // Names whose suffix is not exactly in DateFormat, such as one with (2) appended, are
            // passed over.
            if (
                !DateTime.TryParseExact(
                    name.Substring(prefix.Length),
                    DateFormat,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out _
                )
            )
                continue;
            try
            {
                CheckPath(child);
                string marker = Path.Combine(child, ProfileMarker);
                CheckPath(marker);
                if (File.Exists(Native(marker)))
                {
                    // The size cap avoids reading a large file; a genuine id is 44 characters.
                    if (
                        new FileInfo(Native(marker)).Length <= 100
                        && File.ReadAllText(Native(marker)) == id
                    )
                        return child;
                }
                else if (trackedNames.Contains(name))
                    return child;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>
    /// Treats target as identical only if it exists with the same UTC write time, the same length
    /// and the same SHA-256 hash. Hashing consumes input, so its position is reset to 0 for the
    /// copy that follows. input must therefore be seekable and report its Length.
    /// </summary>
    static bool Unchanged(Stream input, DateTime modified, string target)
    {
        if (!File.Exists(target) || File.GetLastWriteTimeUtc(target) != modified)
            return false;
        using (
            FileStream existing = new FileStream(
                target,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read
            )
        )
        using (SHA256 sha = SHA256.Create())
        {
            if (existing.Length != input.Length)
                return false;
            try
            {
                return sha.ComputeHash(input).SequenceEqual(sha.ComputeHash(existing));
            }
            finally
            {
                input.Position = 0;
            }
        }
    }

    /// <summary>
    /// Opens path for normal reading. A locked file is retried after two 120 ms pauses and handed
    /// to shadow on the third failure. Any other I/O error from the normal open is rethrown
    /// unchanged. fromSnapshot tells which route succeeded. A shadow I/O failure is wrapped, with
    /// the original lock error as its inner exception.
    /// </summary>
    static Stream OpenForCopy(
        string path,
        LockedReader shadow,
        out DateTime modified,
        out bool fromSnapshot
    )
    {
        for (int attempt = 0; ; attempt++)
            try
            {
                fromSnapshot = false;
                string normal = Native(path);
                modified = File.GetLastWriteTimeUtc(normal);
                return new FileStream(normal, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (IOException problem)
            {
                // The low 16 bits of HResult carry the Win32 error code; only 32 and 33 lead to
                // the retry and the fallback.
                int code = problem.HResult & 0xffff;
                if (code != 32 && code != 33)
                    throw;
                if (attempt < 2)
                {
                    Thread.Sleep(120);
                    continue;
                }
                try
                {
                    fromSnapshot = true;
                    return shadow(path, out modified);
                }
                catch (IOException access)
                {
                    throw new IOException(
                        "Fichier verrouillé · " + access.Message,
                        problem
                    );
                }
            }
    }

    /// <summary>
    /// Runs one backup into a new folder on disk or, when updateFolder is given, refreshes that
    /// existing folder by rewriting only changed files. Throws on invalid input or when nothing can
    /// be copied, and throws OperationCanceledException when Space refuses. Otherwise it returns
    /// the report after every file has been tried.
    /// </summary>
    public Report Run(string disk, string[] sources, string updateFolder = null)
    {
        Report report = CurrentReport = new Report
        {
            SourcePaths = sources.ToArray(),
        };
        LocalStorage.ValidateSource(disk);
        DateTime creation = DateTime.Now;
        string current = updateFolder;
        // A new folder is named from the current time. If the name is taken, one millisecond is
        // added and the name rebuilt until it is free.
        if (current == null)
            do
            {
                current = Path.Combine(
                    disk,
                    Prefix + creation.ToString(DateFormat, CultureInfo.InvariantCulture)
                );
                creation = creation.AddMilliseconds(1);
            } while (File.Exists(Native(current)) || Directory.Exists(Native(current)));
        else
        {
            CheckPath(current);
            // An update target must be an existing folder inside disk.
            if (!Under(current, disk) || !Directory.Exists(Native(current)))
                throw new IOException(
                    "Le dossier de sauvegarde à mettre à jour est indisponible."
                );
        }
        Progress("Analyse des sources…", 0);
        List<JobFile> files = CollectSources(
            sources,
            report,
            source =>
            {
                // Rejects a source that contains the destination, lies inside it or equals it,
                // since the backup would otherwise copy itself.
                if (
                    !Under(current, source)
                    && !Under(source, current)
                    && !string.Equals(
                        source.TrimEnd('\\'),
                        current.TrimEnd('\\'),
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                    return;
                throw new IOException(
                    "Choisissez une destination située hors des sources."
                );
            }
        );
        if (files.Count == 0)
            throw new IOException("Aucun élément copiable trouvé dans les sources sélectionnées.");
        // Checkpoint taken before anything is created, so Space can cancel the run while the disk
        // is still untouched.
        if (!Space(current, 0))
            throw new OperationCanceledException();
        // Only a new folder is created and passed to Snapshot; an update folder already exists.
        if (updateFolder == null)
        {
            Directory.CreateDirectory(Native(current));
            Snapshot(current);
        }
        report.Destination = current;
        report.Baseline = updateFolder;
        // Index of the file last retried after a full disk. A second full disk on that same index
        // ends the run.
        int spaceRetryIndex = -1;
        // Progress weighs files by size, counting each as at least 1 byte so empty files and
        // folders still move it forward. Example: files of 0 and 300 bytes give a total of 301.
        // The bar stays at 0% through the first file, reaches 99% once the second is written, and
        // shows 100 only at the end.
        double total = files.Sum(file => Math.Max(1, file.Length));
        double done = 0;
        // One 1 MiB buffer is reused for every file.
        byte[] buffer = new byte[1024 * 1024];
        // ShadowReads is disposed only after the last file, so it lives across the whole loop.
        using (ShadowReads shadows = new ShadowReads())
            for (int index = 0; index < files.Count; index++)
            {
                JobFile file = files[index];
                string target = Path.Combine(current, file.Relative);
                string temporaryTarget = null;
                // copied becomes true just before the destination is written. The error handlers
                // use it to tell a destination failure, which can stop the run, from a source
                // failure, which only skips the file.
                bool copied = false;
                bool retryAfterSpace = false;
                string label = Path.GetFileName(file.Input);
                Progress(label, (int)Math.Min(99, done * 100 / total));
                try
                {
                    CheckPath(file.Input);
                    CheckPath(target);
                    // Attributes are checked again because they may have changed since the scan.
                    if (IsExcluded(File.GetAttributes(Native(file.Input)), file.WholeVolume))
                    {
                        report.Skip(
                            file.Input,
                            "Les attributs du fichier empêchent sa copie."
                        );
                        continue;
                    }
                    // Directory entries stand for empty folders and only need creating.
                    if (file.Directory)
                    {
                        Directory.CreateDirectory(Native(target));
                        continue;
                    }
                    LockedReader reader = ReadLockedFile ?? new LockedReader(shadows.Open);
                    using (
                        Stream input = OpenForCopy(
                            file.Input,
                            reader,
                            out DateTime modified,
                            out bool fromSnapshot
                        )
                    )
                    {
                        // Only update runs compare, since a new folder has no earlier copy. A
                        // match counts as Unchanged and leaves the target untouched.
                        if (updateFolder != null && Unchanged(input, modified, Native(target)))
                        {
                            report.Unchanged++;
                            continue;
                        }
                        copied = true;
                        // Files under 4 MiB (4,194,304 bytes) keep the write cache when allowed.
                        // Larger ones are flushed to disk and moved write-through.
                        bool writeCache = UseWriteCache && input.Length < 4 * 1024 * 1024;
                        // Space is asked for this file's size before writing, which gives the
                        // caller a chance to cancel or free room.
                        if (!Space(current, input.Length))
                            throw new OperationCanceledException();
                        string parent = Path.GetDirectoryName(target);
                        Directory.CreateDirectory(Native(parent));
                        // Data goes first to a uniquely named temporary file in the target's
                        // folder, so an interrupted copy never leaves a partial file under the
                        // real name.
                        temporaryTarget = Native(Path.Combine(parent, ".sillage-" + Guid.NewGuid().ToString("N") + ".tmp"));
                        using (
                            FileStream output = new FileStream(
                                temporaryTarget,
                                FileMode.CreateNew,
                                FileAccess.Write,
                                FileShare.None
                            )
                        )
                        {
                            long written = 0;
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                output.Write(buffer, 0, read);
                                written += read;
                                // written is capped at the scanned length, so a file that grew
                                // since the scan cannot push progress past its weight.
                                Progress(
                                    label,
                                    (int)(
                                        Math.Min(
                                            99,
                                            (done + Math.Min(file.Length, written)) * 100
                                                / total
                                        )
                                    )
                                );
                            }
                            // Flush(true) forces the data to disk when the cache is not used.
                            output.Flush(!writeCache);
                        }
                        // The source's write time is stamped on the copy so the next update's
                        // Unchanged test can match it.
                        File.SetLastWriteTimeUtc(temporaryTarget, modified);
                        // File.Move refuses an existing target, so replacing a file in an update
                        // folder goes through MoveFileEx with the replace flag.
                        if (updateFolder == null || !File.Exists(Native(target)))
                            File.Move(temporaryTarget, Native(target));
                        else if (
                            !MoveFileEx(
                                temporaryTarget,
                                Native(target),
                                (uint)(MoveReplaceExisting | (writeCache ? 0 : MoveWriteThrough))
                            )
                        )
                        {
                            // The Win32 code is packed into an HResult of the 0x8007xxxx form, so
                            // the handler below reads the same code from its low 16 bits.
                            int error = Marshal.GetLastWin32Error();
                            throw new IOException(
                                new Win32Exception(error).Message,
                                unchecked((int)0x80070000) | error
                            );
                        }
                        report.Copied++;
                        if (fromSnapshot)
                            report.CopiedFromSnapshot++;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is noted against the current file and rethrown to end the run.
                    report.Skip(file.Input, "Copie interrompue faute d’espace disponible.", true);
                    throw;
                }
                catch (IOException problem)
                {
                    int code = problem.HResult & 0xffff;
                    // An over-long path skips only this file.
                    if (problem is PathTooLongException || code == 206)
                        report.Skip(
                            file.Input,
                            "Le chemin ou un nom dépasse la limite du système de fichiers : " + problem.Message,
                            true
                        );
                    else if (copied && (code == 39 || code == 112))
                    {
                        // Codes 39 and 112 after writing began are handled as a full destination.
                        // The partial temporary file is removed first, then the file is retried
                        // once.
                        if (temporaryTarget != null && File.Exists(temporaryTarget))
                            File.Delete(temporaryTarget);
                        string root = Path.GetDirectoryName(current);
                        // A second failure on the same file means freeing space did not help, so
                        // the run stops.
                        if (spaceRetryIndex == index)
                        {
                            report.Skip(file.Input, problem.Message, true);
                            throw new IOException(
                                "Le disque a refusé l’écriture faute d’espace.",
                                problem
                            );
                        }
                        // Asks for more than the current free space, and at least the file size.
                        // With 100 MB free and a 30 MB file, need is 100 MB plus one byte, so
                        // Space must make room beyond what is free now. root is the folder holding
                        // current.
                        long need = Math.Max(new FileInfo(Native(file.Input)).Length, FreeSpace(root) + 1);
                        if (!Space(current, need))
                        {
                            report.Skip(
                                file.Input,
                                "Copie interrompue faute d’espace disponible.",
                                true
                            );
                            throw new OperationCanceledException();
                        }
                        // Stepping index back repeats this file, and retryAfterSpace keeps its
                        // weight out of done so progress is not counted twice.
                        spaceRetryIndex = index;
                        retryAfterSpace = true;
                        index--;
                    }
                    else
                    {
                        // Any other destination error after writing began stops the run; source
                        // errors and lock errors only skip the file.
                        if (copied && code != 32 && code != 33)
                        {
                            report.Skip(file.Input, problem.Message, true);
                            throw new IOException(
                                "Écriture interrompue sur " + target + ". " + problem.Message,
                                problem
                            );
                        }
                        report.Skip(file.Input, problem.Message, true);
                    }
                }
                catch (UnauthorizedAccessException problem)
                {
                    report.Skip(file.Input, problem.Message, true);
                }
                finally
                {
                    // The temporary file is removed on every exit path; after a successful move it
                    // no longer exists.
                    if (temporaryTarget != null && File.Exists(temporaryTarget))
                        File.Delete(temporaryTarget);
                    if (!retryAfterSpace)
                        done += Math.Max(1, file.Length);
                }
            }
        // Final checkpoint before the marker and the icon are written.
        if (!Space(current, 0))
            throw new OperationCanceledException();
        // The marker is written only for a new folder whose run produced no error note. Its Hidden
        // and System attributes keep it out of later non-volume scans.
        if (updateFolder == null && !report.Notes.Any(note => note.Error))
        {
            string marker = Native(Path.Combine(current, ProfileMarker));
            File.WriteAllText(marker, ProfileId(sources));
            File.SetAttributes(marker, FileAttributes.Hidden | FileAttributes.System);
        }
        ApplyFolderIcon(current);
        Progress("Copie terminée", 100);
        return report;
    }

    /// <summary>
    /// Gives the backup folder a custom icon through desktop.ini. Nothing is written if either
    /// file, or a folder with its name, already exists. I/O and access errors are swallowed, so the
    /// icon cannot fail a backup. desktop.ini is written as UTF-16. The folder is marked read-only
    /// because Explorer reads desktop.ini only from folders that carry the read-only or system
    /// attribute.
    /// </summary>
    void ApplyFolderIcon(string folder)
    {
        if (FolderIcon == null)
            return;
        string marker = Native(Path.Combine(folder, "desktop.ini"));
        string icon = Native(Path.Combine(folder, ".sillage.ico"));
        if (
            File.Exists(marker)
            || Directory.Exists(marker)
            || File.Exists(icon)
            || Directory.Exists(icon)
        )
            return;
        try
        {
            using (FileStream output = new FileStream(icon, FileMode.CreateNew))
                output.Write(FolderIcon, 0, FolderIcon.Length);
            File.SetAttributes(icon, FileAttributes.Hidden | FileAttributes.System);
            using (
                FileStream output = new FileStream(
                    marker,
                    FileMode.CreateNew
                )
            )
            using (StreamWriter writer = new StreamWriter(output, Encoding.Unicode))
                writer.Write(
                    "[.ShellClassInfo]\r\nIconResource=.sillage.ico,0\r\n"
                );
            File.SetAttributes(marker, FileAttributes.Hidden | FileAttributes.System);
            File.SetAttributes(
                Native(folder),
                File.GetAttributes(Native(folder)) | FileAttributes.ReadOnly
            );
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
