/*
 * Plain data classes for the persisted settings, the copy destinations, per-destination results
 * and snapshot records. They carry no logic beyond CopyDestination.ToString.
 */
using System.Collections.Generic;

public class Settings
{
    public List<string> Sources = new List<string>();
    public List<CopyDestination> Destinations = new List<CopyDestination>();
    public List<string> Snapshots = new List<string>();
    public List<SnapshotRecord> Completed = new List<SnapshotRecord>();
    public List<int> Slots = new List<int>();
    public string Disk = "";
    public string Volume = "";
    public string Last = "";
    public long ScheduleSince;
    public long NextBackupReminderUtcTicks;
    public string DestinationFolder = "";
    public string LastSlot = "";
    public string LastPowerBackup = "";
    /// <summary>
    /// ShowPercent and UseWriteCache default to true; the other flags start false.
    /// </summary>
    public bool Scheduled,
        Startup,
        Incremental,
        Pending,
        ShowPercent = true,
        UseWriteCache = true,
        BackupAtStartup,
        BackupAtShutdown,
        UseVolumeImage,
        IncrementalVolumeImage,
        AutoResumeVolumeImage;
    /// <summary>
    /// Hour defaults to 19 and Minute to 0.
    /// </summary>
    public int Hour = 19,
        Minute,
        DestinationStateVersion;
}

public class CopyDestination
{
    public string Disk = "";
    public string Volume = "";
    public string Folder = "";
    public string Label = "";

    public bool Pending, ImagePending, IncrementalImagePending;
    public string[] PendingImageSources;
    public int Position;
    public long CopyStateUtcTicks;

    /// <summary>
    /// Builds a display name. Label Work, Disk E:\ and Folder Backups give Work · E:\ · Backups. A
    /// blank Label or Folder drops that part, leaving E:\ alone when both are blank.
    /// </summary>
    public override string ToString()
    {
        string name = string.IsNullOrWhiteSpace(Label) ? Disk : Label + " · " + Disk;
        return string.IsNullOrWhiteSpace(Folder) ? name : name + " · " + Folder;
    }
}

public class DestinationResult
{
    public string Label, Path, Error, Volume, RelativeFolder;
    public long StateUtcTicks;
    public bool IsVolumeImage;
    public int Copied, Unchanged, Skipped;
}

/// <summary>
/// FindUpdateFolder treats a record with a null Base as a full backup. It matches such a record by
/// Volume, by Sources in order ignoring case, and by the folder name at the end of Path.
/// </summary>
public class SnapshotRecord
{
    public string Path, Volume, Base;
    public string[] Sources;
}

public class VolumeImageJob
{
    public string[] Sources;
    public CopyDestination[] Targets;
    public bool Incremental, ExistingOnly;
}
