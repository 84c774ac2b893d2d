using System.Collections.Generic;
public class Settings {
    public List<string> Sources = new List<string>();
    public List<CopyDestination> Destinations = new List<CopyDestination>();
    public List<string> Snapshots = new List<string>();
    public List<SnapshotRecord> Completed = new List<SnapshotRecord>();
    public List<int> Slots = new List<int>();
    public string Disk = "", Volume = "", Last = "", DestinationFolder = "", LastSlot = "", LastPowerBackup = "";
    public long ScheduleSince = 0, NextBackupReminderUtcTicks = 0;
    public int DestinationStateVersion = 0;
    public bool ShowPercent = true;
    public bool UseWriteCache = true;
    public bool Scheduled = false, Startup = false, Incremental = false, Pending = false;
    public bool BackupAtStartup = false, BackupAtShutdown = false;
    public bool UseVolumeImage = false;
    public int Hour = 19, Minute = 0;
}
public class CopyDestination {
    public bool Pending = false;
    public bool ImagePending = false;
    public int Position = 0;
    public long CopyStateUtcTicks;
    public string Disk = "", Volume = "", Folder = "", Label = "";
    public override string ToString() { string name = string.IsNullOrWhiteSpace(Label) ? Disk : Label + " · " + Disk; return string.IsNullOrWhiteSpace(Folder) ? name : name + " · " + Folder; }
}
public class DestinationResult {
    public string Label, Path, Error, Volume, RelativeFolder;
    public long StateUtcTicks;
    public bool IsVolumeImage;
public int Copied, Unchanged, Skipped;
}
public class SnapshotRecord { public string Path, Volume, Base; public string[] Sources; }
