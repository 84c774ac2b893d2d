/*
 * Draws an animated banner with a progress bar, keeps a five-day backup reminder, and runs one
 * copy pass over up to four destination volumes, checking drives and paths through Win32 calls.
 * CopyBatch.Configured turns the settings into ordered destinations. CopyBatch.Run then takes each
 * destination in turn through the locate, disksOf, prepare and makeBackup delegates, and folds the
 * per-destination reports into one Result. ApplyState later writes each DestinationResult back
 * onto the matching destination. LocalStorage provides the default checks: a volume must be a
 * ready local drive, paths must stay on it, and sync folders, links and offline files are refused.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Win32.SafeHandles;
namespace CopyTrailApp {
/// <summary>
/// Animated banner control: a UI timer eases the displayed progress toward Target and advances the
/// animation phases, and OnPaint draws from those fields.
/// </summary>
internal class Motion : Control
{
    /// <summary>
    /// Rectangles and points produced by LayoutBanner, so OnPaint places the title, subtitle, track
    /// and percentage from one calculation.
    /// </summary>
    internal struct BannerLayout
    {
        internal RectangleF Title;
        internal RectangleF Subtitle;
        internal RectangleF Track;
        internal PointF Percentage;
    }

    /// <summary>
    /// Percentage from 0 to 100 that the bar moves toward; the percentage text shows this value
    /// directly.
    /// </summary>
    public int Target;
    /// <summary>
    /// Eased copy of Target that sets the bar width; only the timer changes it.
    /// </summary>
    private float shown;
    /// <summary>
    /// Grows on every tick and drives the backdrop waves and the emblem bob.
    /// </summary>
    private float phase;
    /// <summary>
    /// Horizontal offset of the scrolling bit pattern, kept in [0, 182) to match the 182 px spacing
    /// between pattern copies in OnPaint.
    /// </summary>
    private float patternPhase;
    public bool Running;
    public Image Emblem;
    public bool ShowPercent = true;
    public bool UseWriteCache = true;
    internal string Subtitle = "Sauvegarde locale";
    private readonly System.Windows.Forms.Timer timer;

    public Motion()
    {
        DoubleBuffered = true;
        // A 16 ms interval gives roughly 60 redraws per second.
        timer = new System.Windows.Forms.Timer { Interval = 16 };
        timer.Tick += delegate
        {
            // Hidden controls skip the update, so the easing and the phases pause until the
            // control is visible again.
            if (!Visible) return;
            // Each tick closes 13 % of the remaining gap: with Target 100 and shown 0, shown
            // becomes 13, then 24.31, then 34.15, nearing 100 without ever reaching it exactly.
            shown += (Target - shown) * 0.13f;
            // The waves move faster while a copy runs or the bar is still catching up, and drift
            // slowly when idle.
            if (Running || Math.Abs(Target - shown) > 0.1f) phase += 0.035f; else phase += 0.012f;
            // The pattern scrolls 1.28 px per tick only during an unfinished run; the modulo wraps
            // it back to 0 after 182.
            if (Running && Target < 100) patternPhase = (patternPhase + 1.28f) % 182f;
            // Repaints on every tick, even when idle, so the backdrop keeps moving.
            Invalidate();
        };
        timer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && timer != null) timer.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Stacks the title, subtitle and track from the top with margins multiplied by the scale. When
    /// the percentage is shown, room for the widest text "100 %" plus 11 px is reserved right of
    /// the track, so the track does not resize as the digits change. For example, at scale 1 and
    /// width 600 the content spans 28 to 572 and the track is 544 px minus that reserve.
    /// Math.Max(1, …) keeps every width positive on very narrow controls.
    /// </summary>
    internal static BannerLayout LayoutBanner(Graphics canvas, Size size, Font title, Font subtitle, Font percent, bool showPercent)
    {
        float scale = BannerScale(canvas, size);
        float left = 28 * scale;
        float right = size.Width - 28 * scale;
        float titleTop = 12 * scale;
        float subtitleTop = titleTop + title.GetHeight(canvas) + 3 * scale;
        float trackTop = subtitleTop + subtitle.GetHeight(canvas) + 9 * scale;
        float trackHeight = 11 * scale;
        float percentageWidth = showPercent ? canvas.MeasureString("100 %", percent).Width + 11 * scale : 0;
        RectangleF track = new RectangleF(left, trackTop, Math.Max(1, right - left - percentageWidth), trackHeight);
        return new BannerLayout
        {
            Title = new RectangleF(left, titleTop, Math.Max(1, right - left), title.GetHeight(canvas)),
            Subtitle = new RectangleF(left, subtitleTop, Math.Max(1, right - left), subtitle.GetHeight(canvas)),
            Track = track,
            Percentage = new PointF(track.Right + 10 * scale, track.Y + (track.Height - percent.GetHeight(canvas)) / 2)
        };
    }

    internal static float BannerScale(Graphics canvas, Size size)
    {
        // Takes the smaller of the DPI factor and height/119, with a floor of 0.1. For example,
        // DpiY 144 gives 1.5 and height 119 gives 1.0, so the scale is 1.0, and the banner never
        // grows past what its height allows.
        return Math.Max(0.1f, Math.Min(canvas.DpiY / 96, size.Height / 119f));
    }

    internal static void PaintBackdrop(Graphics g, Rectangle r, float phase)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Too small a client area returns before a gradient brush is built over a degenerate
        // rectangle.
        if (r.Width < 2 || r.Height < 2) return;
        using (var fond = new LinearGradientBrush(r, Color.FromArgb(64, 33, 86), Color.FromArgb(105, 48, 96), 12))
            g.FillRectangle(fond, r);
        // Six Bezier curves, each shifted 0.28 rad in phase with a ±9 px wave; their alpha falls
        // from 48 by 5 per curve, down to 23.
        for (int i = 0; i < 6; i++)
        {
            float wave = (float)Math.Sin(phase + i * 0.28) * 9;
            using (var pen = new Pen(Color.FromArgb(48 - i * 5, 245, 155, 183), 1.4f))
                g.DrawBezier(pen, r.Width * .27f, r.Height + i * 10 - 22, r.Width * .52f, r.Height * .98f + wave, r.Width * .62f, -30 + i * 10, r.Width + 5, 15 + i * 11 + wave);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Rectangle r = ClientRectangle;
        // Same small-size guard as PaintBackdrop, so no fonts or layout are built for a collapsed
        // control.
        if (r.Width < 2 || r.Height < 2) return;
        PaintBackdrop(g, r, phase);
        if (Emblem != null)
        {
            // The emblem is at most 132 px and shrinks with the height. It sits 40 px from the
            // right edge, 8 px above centre, and bobs ±5 px while running and ±2 px when idle.
            int size = Math.Min(132, Height - 22);
            float bob = (float)Math.Sin(phase) * (Running ? 5 : 2);
            int x = Width - size - 40;
            g.DrawImage(Emblem, x, (Height - size) / 2f - 8 + bob, size, size);
        }
        // Fonts are sized in pixels times the same scale LayoutBanner uses, so the text heights
        // match the computed rectangles.
        float scale = BannerScale(g, r.Size);
        using (Font title = new Font("Segoe UI", 41 * scale, FontStyle.Bold, GraphicsUnit.Pixel))
        using (Font subtitle = new Font("Segoe UI", 15 * scale, FontStyle.Regular, GraphicsUnit.Pixel))
        using (Font digits = new Font("Consolas", 13 * scale, FontStyle.Bold, GraphicsUnit.Pixel))
        using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
        using (SolidBrush violet = new SolidBrush(Color.FromArgb(241, 210, 255)))
        using (SolidBrush tag = new SolidBrush(Color.FromArgb(251, 169, 136)))
        {
            BannerLayout layout = LayoutBanner(g, r.Size, title, subtitle, digits, ShowPercent);
            g.DrawString("CopyTrail", title, violet, layout.Title.Location, format);
            g.DrawString(Subtitle, subtitle, tag, layout.Subtitle.Location, format);

            RectangleF track = layout.Track;
            using (SolidBrush tube = new SolidBrush(Color.FromArgb(75, 26, 13, 36)))
                g.FillRectangle(tube, track);
            // At Target 0 with no run, only the empty track is drawn, with no fill and no
            // percentage.
            if (Running || Target > 0)
            {
                // Values above 99.85 snap to 100, because the easing only approaches Target; for
                // example, shown 99.9 draws a full bar.
                float width = track.Width * (shown > 99.85f ? 100 : shown) / 100;
                if (width > 0)
                {
                    RectangleF fill = new RectangleF(track.X, track.Y, width, track.Height);
                    using (var gradient = new LinearGradientBrush(track, Color.FromArgb(236, 111, 106), Color.FromArgb(255, 176, 112), 0f))
                        g.FillRectangle(gradient, fill);
                    // Clipping to the filled part confines the scrolling bits to the bar; Save and
                    // Restore put the previous clip back for later drawing.
                    var saved = g.Save();
                    g.SetClip(fill);
                    // Copies are drawn every 182 px from track.X − 182 + patternPhase, so the
                    // first copy always begins at or left of the track and the copies slide right
                    // as the phase grows.
                    using (Font bits = new Font("Consolas", 8 * scale, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (SolidBrush pattern = new SolidBrush(Color.FromArgb(165, 84, 31, 56)))
                        for (float x = track.X - 182 + patternPhase; x < track.Right; x += 182) g.DrawString("01 001 1101 010 101001 01", bits, pattern, x, track.Y + (track.Height - bits.GetHeight(g)) / 2);
                    g.Restore(saved);
                }
                // Shows Target rather than the eased value, so the number jumps while the bar
                // glides.
                if (ShowPercent) g.DrawString(Target + " %", digits, violet, layout.Percentage, format);
            }
        }
    }
}
/// <summary>
/// Keeps the next reminder time as UTC ticks in Settings; IsDue compares it with the current time,
/// and Advance pushes it IntervalDays ahead.
/// </summary>
internal static class BackupReminder
{
    internal const int IntervalDays = 5;
    internal static void Initialize(Settings settings, DateTime utcNow)
    {
        // An unset (≤ 0) or out-of-range value is replaced with now plus five days; a valid stored
        // value is kept as it is.
        if (settings.NextBackupReminderUtcTicks <= 0 || settings.NextBackupReminderUtcTicks > DateTime.MaxValue.Ticks) Advance(settings, utcNow);
    }
    internal static bool IsDue(Settings settings, DateTime utcNow)
    {
        // Due once the current ticks reach the stored value; a stored 0 is never due.
        return settings.NextBackupReminderUtcTicks > 0 && utcNow.Ticks >= settings.NextBackupReminderUtcTicks;
    }
    internal static void Advance(Settings settings, DateTime utcNow)
    {
        settings.NextBackupReminderUtcTicks = utcNow.AddDays(IntervalDays).Ticks;
    }
}
internal static class CopyBatch
{
    /// <summary>
    /// Holds the combined report and a snapshot record for each destination that finished without
    /// error notes and without a Baseline.
    /// </summary>
    internal sealed class Result
    {
        public readonly Report Report = new Report();
        public readonly List<SnapshotRecord> Completed = new List<SnapshotRecord>();
    }
    internal const int DestinationCount = 4;
    /// <summary>
    /// Builds at most four destinations ordered by Position. Entries are filtered and deduplicated
    /// first; the legacy single-destination fields are used when none survive.
    /// </summary>
    internal static List<CopyDestination> Configured(Settings settings)
    {
        // An entry needs an eight-hex-digit volume and a disk other than C:; entries with the same
        // volume, compared case-insensitively, keep the first one.
        var result = (settings.Destinations ?? new List<CopyDestination>()).Where(item => item != null && LocalStorage.IsVolumeId(item.Volume) && !LocalStorage.IsSystemLetter(item.Disk))
            .GroupBy(item => item.Volume, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
        if (result.Count == 0 && LocalStorage.IsVolumeId(settings.Volume) && !LocalStorage.IsSystemLetter(settings.Disk))
            result.Add(new CopyDestination { Disk = settings.Disk, Volume = settings.Volume, Folder = settings.DestinationFolder });
        // Position 1–4 picks a slot. Out-of-range or colliding entries fill the empty slots in
        // list order. For example, A(2), B(2), C(0) become B=1, A=2, C=3. Entries beyond four
        // slots are dropped.
        var ordered = new CopyDestination[DestinationCount];
        var displaced = new List<CopyDestination>();
        foreach (var item in result)
        {
            int index = item.Position - 1;
            if (index >= 0 && index < ordered.Length && ordered[index] == null) ordered[index] = item; else displaced.Add(item);
        }
        int filled = 0;
        for (int index = 0; index < ordered.Length; index++)
        {
            if (ordered[index] == null && filled < displaced.Count) ordered[index] = displaced[filled++];
            // Rewrites Position on the entries themselves, so the stored settings take the
            // normalised numbering.
            if (ordered[index] != null) ordered[index].Position = index + 1;
        }
        return ordered.Where(target => target != null).ToList();
    }

    /// <summary>
    /// One-time migration at state version 0: the old global Pending flag moves onto the only
    /// destination, if there is exactly one.
    /// </summary>
    internal static void LoadCopyStates(Settings settings)
    {
        if (settings.DestinationStateVersion != 0) return;
        if (settings.Pending && settings.Destinations.Count == 1) settings.Destinations[0].Pending = true;
        settings.DestinationStateVersion = 1;
    }

    /// <summary>
    /// Stamps every given destination as pending at time; image=false also clears any earlier
    /// image-pending flag.
    /// </summary>
    internal static void MarkPending(IEnumerable<CopyDestination> destinations, long time, bool image = false)
    {
        foreach (var destination in destinations)
        {
            destination.Pending = true;
            destination.ImagePending = image;
            destination.CopyStateUtcTicks = time;
        }
    }
    /// <summary>
    /// Matches the outcome by volume and folder, with a null folder treated as empty. Outcomes
    /// without a stamp or older than the recorded state are ignored; for example, a recorded 100
    /// against an outcome at 90 returns false. A pending image copy is not cleared by a non-image
    /// outcome. Otherwise Pending stays set only if the outcome carries an error.
    /// </summary>
    internal static bool ApplyState(IEnumerable<CopyDestination> destinations, DestinationResult outcome)
    {
        if (outcome.StateUtcTicks <= 0) return false;
        var destination = destinations.FirstOrDefault(item => string.Equals(item.Volume, outcome.Volume, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(item.Folder ?? "", outcome.RelativeFolder ?? "", StringComparison.OrdinalIgnoreCase));
        if (destination == null || outcome.StateUtcTicks < destination.CopyStateUtcTicks || destination.Pending && destination.ImagePending && !outcome.IsVolumeImage) return false;
        destination.CopyStateUtcTicks = outcome.StateUtcTicks;
        destination.Pending = outcome.Error != null;
        destination.ImagePending = destination.Pending && outcome.IsVolumeImage;
        return true;
    }

    /// <summary>
    /// Processes the destinations one after another. Failures of the caught exception types only
    /// mark that destination, and later ones still run; any other exception ends the batch. Counts
    /// and notes from each child report are summed into result.Report, and onDestination sees the
    /// growing result after each destination.
    /// </summary>
    internal static Result Run(CopyDestination[] destinations, string[] sources, bool incremental, IEnumerable<SnapshotRecord> completed,
        Func<string, string, string> locate, Func<CopyDestination, string, int, int, Backup> makeBackup,
        Func<string, string, string, IEnumerable<string>, string> prepare = null, Func<CopyDestination, string, uint[]> disksOf = null,
        Action<Result, DestinationResult> onDestination = null)
    {
        var result = new Result();
        result.Report.SourcePaths = sources.ToArray();
        var snapshots = completed.ToList();
        var disks = new HashSet<uint>();
        if (disksOf == null) disksOf = (profile, disk) => LocalStorage.PhysicalDisks(disk);
        if (prepare == null) prepare = LocalStorage.PrepareDestination;
        for (int index = 0; index < destinations.Length; index++)
        {
            var profile = destinations[index];
            var info = new DestinationResult { Label = profile.ToString(), Volume = profile.Volume, RelativeFolder = profile.Folder };
            result.Report.Destinations.Add(info);
            Backup backup = null;
            Report child = null;
            try
            {
                // locate maps the saved disk and volume to a present drive root, or to null when
                // the volume cannot be found.
                string disk = locate(profile.Disk, profile.Volume);
                if (disk == null) throw new IOException("Disque de destination indisponible.");
                // With several destinations, a volume whose physical disks overlap any earlier
                // accepted destination is refused. Only volumes that pass add their disks to the
                // set.
                if (destinations.Length > 1)
                {
                    var physical = disksOf(profile, disk);
                    if (physical.Any(disks.Contains)) throw new IOException("Ce volume partage un disque physique avec une destination précédente.");
                    disks.UnionWith(physical);
                }
                string root = prepare(disk, profile.Volume, profile.Folder, sources);
                // Incremental runs look for a folder to update among the snapshots passed in by
                // the caller.
                string update = incremental ? Backup.FindUpdateFolder(root, profile.Volume, sources, snapshots) : null;
                backup = makeBackup(profile, disk, index, destinations.Length);
                child = backup.Run(root, sources, update);
                // Error notes mark the destination as incomplete. A clean run with no Baseline is
                // recorded as a completed snapshot.
                if (child.Notes.Any(note => note.Error)) info.Error = "Certains fichiers restent à copier."; else if (child.Baseline == null)
                    result.Completed.Add(new SnapshotRecord { Path = child.Destination, Volume = profile.Volume, Sources = sources });
            }
            catch (OperationCanceledException) { info.Error = "Copie interrompue sur ce disque."; }
            catch (IOException failure) { info.Error = failure.Message; }
            catch (UnauthorizedAccessException failure) { info.Error = failure.Message; }
            catch (ArgumentException failure) { info.Error = failure.Message; }
            // After an exception, the backup's current report still supplies partial counts and
            // the destination path.
            if (child == null && backup != null) child = backup.CurrentReport;
            if (child != null)
            {
                info.Path = child.Destination;
                info.Copied = child.Copied;
                info.Unchanged = child.Unchanged;
                info.Skipped = child.Skipped;
                result.Report.Copied += child.Copied;
                result.Report.Unchanged += child.Unchanged;
                result.Report.Skipped += child.Skipped;
                result.Report.CopiedFromSnapshot += child.CopiedFromSnapshot;
                if (result.Report.Destination == null) result.Report.Destination = child.Destination;
                // Baseline is carried over only when there is a single destination, because
                // several destinations could each have their own.
                if (destinations.Length == 1) result.Report.Baseline = child.Baseline;
                foreach (var note in child.Notes)
                    result.Report.Notes.Add(new ReportLine { Path = note.Path, Time = note.Time, Error = note.Error, Reason = destinations.Length == 1 ? note.Reason : info.Label + " · " + note.Reason });
            }
            // Adds a summary line only when the error is not already shown by error notes from the
            // child report.
            if (info.Error != null && (child == null || !child.Notes.Any(note => note.Error))) result.Report.Skip(null, info.Label + " · " + info.Error, true);
            // This stamp is what ApplyState later compares against the destination's
            // CopyStateUtcTicks.
            info.StateUtcTicks = DateTime.UtcNow.Ticks;
            if (onDestination != null) onDestination(result, info);
        }
        return result;
    }
}
}
internal static class LocalStorage
{
    /// <summary>
    /// Accepted values for the Int32 that VolumeId reads from the device reply at offset 28.
    /// </summary>
    private static readonly HashSet<int> LocalBuses = new HashSet<int>
    {
        1, 2, 3, 4, 5, 7, 8, 10, 11, 12, 13, 16, 17, 18, 19
    };
    private static readonly string Profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// Known sync-folder locations from environment variables and the profile. Blank entries are
    /// dropped and trailing backslashes trimmed, so the prefix test in IsSyncPath works.
    /// </summary>
    private static readonly string[] SyncFolders = new[]
    {
        Environment.GetEnvironmentVariable("OneDrive"),
        Environment.GetEnvironmentVariable("OneDriveConsumer"),
        Environment.GetEnvironmentVariable("OneDriveCommercial"),
        Path.Combine(Profile, "OneDrive"),
        Path.Combine(Profile, "iCloudDrive"),
        Path.Combine(Profile, "Dropbox"),
        Path.Combine(Profile, "Google Drive")
    }.Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => path.TrimEnd('\\')).ToArray();

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle handle, uint request, byte[] input, int inputSize,
        byte[] output, int outputSize, out int returned, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(string root, IntPtr name, int nameSize,
        out uint serial, out uint component, out uint flags, IntPtr filesystem, int filesystemSize);

    /// <summary>
    /// Matches a sync folder itself or anything under it with a backslash boundary, so
    /// "…\OneDriveOld" does not match "…\OneDrive".
    /// </summary>
    public static bool IsSyncPath(string path)
    {
        return SyncFolders.Any(folder => path.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Exactly eight hex digits in either case, the format VolumeId produces.
    /// </summary>
    public static bool IsVolumeId(string value)
    {
        return value != null && value.Length == 8 && value.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Accepts only a root of the form "X:\" on a fixed or removable, ready drive. The drive must
    /// also pass the device query and the LocalBuses test, and it returns the volume serial as
    /// eight uppercase hex digits, for example 255 as "000000FF".
    /// </summary>
    public static string VolumeId(string root)
    {
        if (root == null || root.Length != 3 || !char.IsLetter(root[0]) || root[1] != ':' || root[2] != '\\')
            throw new IOException("Choisissez un volume sur un disque connecté au PC.");
        var drive = new DriveInfo(root);
        if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)
            throw new IOException("Ce lecteur n’est pas un disque local.");
        if (!drive.IsReady) throw new IOException("Le disque est indisponible.");
        byte[] extents;
        // The device is opened as "\\.\X:", the root without its trailing backslash.
        using (var physical = CreateFile(@"\\.\" + root.Substring(0, 2), 0, 7, IntPtr.Zero, 3, 0, IntPtr.Zero))
        {
            extents = new byte[1024];
            var input = new byte[12];
            // The reply must be at least 32 bytes, and its Int32 at offset 28 must be in
            // LocalBuses; a zeroed 12-byte input is sent.
            if (physical.IsInvalid || !DeviceIoControl(physical, 0x2D1400, input, input.Length, extents, extents.Length, out int returned, IntPtr.Zero) ||
                returned < 32 || !LocalBuses.Contains(BitConverter.ToInt32(extents, 28)))
                throw new IOException("Windows ne reconnaît pas ce volume comme un disque physique pris en charge.");
        }
        if (!GetVolumeInformation(root, IntPtr.Zero, 0, out uint serial, out _, out _, IntPtr.Zero, 0))
            throw new IOException("Impossible de lire l’identité du disque.");
        return serial.ToString("X8");
    }

    /// <summary>
    /// Reads the count at offset 0 and then one 24-byte entry per extent starting at offset 8,
    /// taking each entry's first UInt32. Duplicates are removed, so a volume with several extents
    /// on one disk yields that disk once.
    /// </summary>
    internal static uint[] PhysicalDisks(string root)
    {
        if (root == null || root.Length != 3 || !char.IsLetter(root[0]) || root[1] != ':' || root[2] != '\\')
            throw new IOException("Lecteur local invalide.");
        using (var physical = CreateFile(@"\\.\" + root.Substring(0, 2), 0, 7, IntPtr.Zero, 3, 0, IntPtr.Zero))
        {
            var extents = new byte[3080];
            if (physical.IsInvalid || !DeviceIoControl(physical, 0x560000, null, 0, extents, extents.Length, out int returned, IntPtr.Zero) || returned < 32)
                throw new IOException("Windows ne permet pas de vérifier le disque physique de " + root);
            int count = BitConverter.ToInt32(extents, 0);
            // The count must fit within the bytes returned: for example, 56 bytes allow at most
            // (56 − 8) / 24 = 2 entries.
            if (count < 1 || count > (returned - 8) / 24) throw new IOException("Réponse Windows incomplète pour " + root);
            return Enumerable.Range(0, count).Select(index => BitConverter.ToUInt32(extents, 8 + index * 24)).Distinct().ToArray();
        }
    }

    /// <summary>
    /// Requires a drive-letter path and normalises it with GetFullPath. The root is checked through
    /// VolumeId, whose result is discarded because only its exceptions matter, and the sync, link
    /// and offline checks run last.
    /// </summary>
    public static string ValidateSource(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length < 3 || path[1] != ':' || path[2] != '\\')
            throw new IOException("Choisissez une source sur un disque local.");
        string normalized = Path.GetFullPath(path);
        VolumeId(Path.GetPathRoot(normalized));
        CheckPath(normalized);
        return normalized;
    }

    public static void CheckPath(string path)
    {
        if (IsSyncPath(path)) throw new IOException("Dossier de synchronisation exclu : " + path);
        // Walks from the path up to its root, since GetDirectoryName returns null above the root.
        // Missing components are skipped, and any reparse point or offline item along the way
        // rejects the path.
        for (string current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if ((attributes & (FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0)
                throw new IOException("Lien ou fichier hors ligne ignoré : " + current);
        }
    }

    internal static bool IsSystemLetter(string root)
    {
        // Only C: counts, with or without a trailing backslash.
        return Same(root, "C:\\");
    }

    public static string FindDestinationVolume(string preferred, string volume)
    {
        return FindVolume(preferred, volume, true);
    }

    /// <summary>
    /// Checks the preferred drive first, then the others. Drives that fail VolumeId are skipped,
    /// and a destination search also excludes C:. An invalid volume id returns null without
    /// touching any drive.
    /// </summary>
    public static string FindVolume(string preferred, string volume, bool destination = false)
    {
        if (!IsVolumeId(volume)) return null;
        foreach (var drive in DriveInfo.GetDrives().OrderByDescending(item => Same(item.Name, preferred)))
        {
            try { if ((!destination || !IsSystemLetter(drive.Name)) && volume.Equals(VolumeId(drive.Name), StringComparison.OrdinalIgnoreCase)) return drive.Name; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>
    /// Validates the drive, then requires the resolved folder to exist already.
    /// </summary>
    public static string Destination(string disk, string relative)
    {
        VolumeId(disk);
        string target = DestinationPath(disk, relative);
        if (!Directory.Exists(target)) throw new IOException("Le dossier de destination est indisponible : " + target);
        return target;
    }

    /// <summary>
    /// Refuses rooted or ".."-containing relative paths, then confirms that the combined full path
    /// is the disk itself or lies under it. A null relative gives the disk root, and the result
    /// also passes CheckPath.
    /// </summary>
    internal static string DestinationPath(string disk, string relative)
    {
        if (Path.IsPathRooted(relative ?? "") || (relative ?? "").Split('\\', '/').Contains(".."))
            throw new IOException("Le dossier doit se trouver sur le disque sélectionné.");
        string target = Path.GetFullPath(Path.Combine(disk, relative ?? ""));
        if (!Same(target, disk) && !Backup.Under(target, disk)) throw new IOException("Le dossier doit se trouver sur le disque sélectionné.");
        CheckPath(target);
        return target;
    }

    /// <summary>
    /// Checks the volume identity both before and after creating the folder, so a drive swapped in
    /// the meantime is caught. A missing folder is created only if no file occupies that path and
    /// it is not a source or inside one, and Destination then confirms the result.
    /// </summary>
    internal static string PrepareDestination(string disk, string volume, string relative, IEnumerable<string> sources)
    {
        if (!string.Equals(VolumeId(disk), volume, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Le disque sélectionné a changé. Actualisez la liste.");
        string target = DestinationPath(disk, relative);
        if (!Directory.Exists(target))
        {
            if (File.Exists(target)) throw new IOException("Un fichier occupe le chemin de destination : " + target);
            if (sources.Any(source => Same(source, target) || Backup.Under(target, source)))
                throw new IOException("Choisissez un dossier de destination situé hors des sources.");
            try { Directory.CreateDirectory(target); }
            catch (IOException failure) { throw new IOException("Impossible de recréer la destination " + target + ". " + failure.Message, failure); }
            catch (UnauthorizedAccessException failure) { throw new IOException("Windows refuse de recréer la destination : " + target, failure); }
        }
        if (!string.Equals(VolumeId(disk), volume, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Le disque de destination a changé.");
        return Destination(disk, relative);
    }

    /// <summary>
    /// The \\?\ form lifts the classic path length limit. A path already in that form is returned
    /// as it is.
    /// </summary>
    public static string ExtendedPath(string path)
    {
        // For example, "D:\a" becomes "\\?\D:\a".
        return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path : @"\\?\" + path;
    }

    public static bool Same(string first, string second)
    {
        // Null never matches; trailing backslashes are ignored and case does not matter, so "D:"
        // equals "D:\".
        return first != null && second != null && first.TrimEnd('\\').Equals(second.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }
}
