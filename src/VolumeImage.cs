/*
 * Builds VHDX image backups of chosen source files and folders on one or more destination volumes,
 * driven by a job folder that the caller later reads through ReadProgress, ReadDestination and
 * ReadResult. Execute reads the request, then for each destination CreateForDestination resolves
 * snapshot or live inputs, sums sizes in a planning pass for new images, creates or reopens the
 * virtual disk, mounts it without a drive letter through PowerShell and copies with Win32 file
 * calls. Copying runs through CopySource, CopyTree, CopyTreeEntry and CopyEntry, where a null
 * target means planning and only sizes are added to ImageProgress. ImageProgress shares the job
 * folder with the caller: it publishes progress.txt and polls pause and stop files, throwing
 * OperationCanceledException to unwind. Each destination report and the merged result are saved as
 * XML in that folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32.SafeHandles;

internal static class VolumeImage {
  /// <summary>
  /// Layout of the Win32 find-data record filled by FindFirstFileW and FindNextFileW: attributes,
  /// three file times, a 64-bit size split into high and low halves, and fixed 260- and
  /// 14-character name buffers. CopyTree also builds it by hand from BackupAccess entries.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct FindData {
    public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written; public uint SizeHigh, SizeLow, Reserved0, Reserved1;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string Alternate;
  }
  /// <summary>
  /// Virtual storage type passed to CreateVirtualDisk; CreateEmpty leaves both fields zero.
  /// </summary>
  private struct StorageType { public uint Device; public Guid Vendor; }
  /// <summary>
  /// Field order is the parameter layout CreateVirtualDisk reads for version 2, so fields must not
  /// be reordered; CreateEmpty sets only Capacity.
  /// </summary>
  private struct CreateParameters {
    public Guid Id; public ulong Capacity; public uint BlockSize, SectorSize, PhysicalSectorSize; public IntPtr Parent, Source;
    public uint OpenFlags; public StorageType ParentStorage, SourceStorage; public Guid Resiliency;
  }
  /// <summary>
  /// Version tag followed by the parameter block; CreateEmpty sets Version to 2 to match
  /// CreateParameters.
  /// </summary>
  private struct VersionedCreateParameters { public uint Version; public CreateParameters Data; }

  /// <summary>
  /// Returns the Win32 error code directly instead of through the last-error value, so CreateEmpty
  /// checks the return value.
  /// </summary>
  [DllImport("virtdisk.dll", EntryPoint="CreateVirtualDisk", CharSet=CharSet.Unicode)]
  static extern uint CreateVirtualDisk(ref StorageType type, string path, uint access, IntPtr security,
    uint flags, uint providerFlags, ref VersionedCreateParameters parameters, IntPtr overlapped, out SafeFileHandle disk);
  /// <summary>
  /// SetLastError lets callers read Marshal.GetLastWin32Error right after a failed call; on failure
  /// this returns INVALID_HANDLE_VALUE, which callers compare with new IntPtr(-1).
  /// </summary>
  [DllImport("kernel32.dll", EntryPoint="FindFirstFileW", CharSet=CharSet.Unicode, SetLastError=true)]
  static extern IntPtr FirstFile(string pattern, out FindData data);
  [DllImport("kernel32.dll", EntryPoint="FindNextFileW", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool NextFile(IntPtr handle, out FindData data);
  [DllImport("kernel32.dll", EntryPoint="FindClose")] static extern bool FindClose(IntPtr handle);
  [DllImport("kernel32.dll", EntryPoint="CreateDirectoryW", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool CreateDirectory(string path, IntPtr security);
  [DllImport("kernel32.dll", EntryPoint="SetFileAttributesW", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool SetAttributes(string path, uint attributes);
  [DllImport("kernel32.dll", EntryPoint="GetFileAttributesW", CharSet=CharSet.Unicode, SetLastError=true)] static extern uint GetAttributes(string path);
  [DllImport("kernel32.dll", EntryPoint="CopyFileExW", CharSet=CharSet.Unicode, SetLastError=true)]
  static extern bool CopyFile(string input, string output, CopyProgress progress, IntPtr data, IntPtr cancel, uint flags);
  [DllImport("kernel32.dll", EntryPoint="MoveFileExW", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool MoveFile(string input, string output, uint flags);
  [DllImport("kernel32.dll", EntryPoint="DeleteFileW", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool DeleteFile(string path);
  /// <summary>
  /// CopyFileExW progress callback; returning 0 continues the copy and 1 cancels it, as
  /// ImageProgress.Copy does.
  /// </summary>
  delegate uint CopyProgress(long size, long transferred, long streamSize, long streamTransferred, uint stream, uint reason,
    IntPtr source, IntPtr destination, IntPtr data);

  /// <summary>
  /// Creates a new virtual disk file of the given byte capacity and closes it at once, with every
  /// other creation option left zero. A non-zero result becomes an IOException carrying the Win32
  /// message and the code in hex. CreateForDestination rounds bytes up to a multiple of 4096 before
  /// calling.
  /// </summary>
  internal static void CreateEmpty(string path, ulong bytes) {
    StorageType type = new StorageType();
    VersionedCreateParameters parameters = new VersionedCreateParameters { Version = 2,
      Data = new CreateParameters { Capacity = bytes }};
    SafeFileHandle disk;
    uint result = CreateVirtualDisk(ref type, path, 0, IntPtr.Zero, 0, 0, ref parameters, IntPtr.Zero, out disk);
    if (result != 0) { var error = new Win32Exception((int)result);
      throw new IOException("Création du VHDX impossible : " + error.Message + " (0x" + result.ToString("X8") + ").", error); }
    // The handle is only released here; disposing it closes the file so it can be mounted
    // afterwards.
    using (disk) {}
  }

  /// <summary>
  /// Adds the \\?\ prefix once, letting Win32 calls accept paths longer than MAX_PATH without
  /// normalisation; an already prefixed path is returned unchanged.
  /// </summary>
  static string Native(string path) { return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path : @"\\?\" + path; }
  /// <summary>
  /// Joins with exactly one backslash, e.g. Child(@"\\?\D:\", "a") gives \\?\D:\a; nothing else is
  /// normalised.
  /// </summary>
  static string Child(string folder, string name) { return folder.TrimEnd('\\') + @"\" + name; }
  static string WindowsError(int error) { return new Win32Exception(error).Message + " (Windows " + error + ")"; }
  /// <summary>
  /// 0x1000 is the offline attribute; such entries are skipped, never copied.
  /// </summary>
  static bool SyncFile(uint attributes) { return (attributes & 0x1000) != 0; }
  /// <summary>
  /// Creates a directory inside the image. Outside incremental mode any failure, including an
  /// existing path, returns false with the Win32 error. In incremental mode error 183 (already
  /// exists) is accepted only when the existing path is a directory (0x10) that is neither a
  /// reparse point nor offline (0x1400), so a file or link left under that name is reported instead
  /// of reused.
  /// </summary>
  static bool EnsureImageDirectory(string target, bool incremental, out int error) {
    if (CreateDirectory(Native(target), IntPtr.Zero)) { error = 0; return true; }
    error = Marshal.GetLastWin32Error();
    if (!incremental || error != 183) return false;
    uint current = GetAttributes(Native(target));
    return current != uint.MaxValue && (current & 0x10) != 0 && (current & 0x1400) == 0;
  }

  /// <summary>
  /// Recursively walks a directory. from is the path actually read (possibly inside a snapshot),
  /// original is the path shown in the report, and to is the folder in the image; to == null is the
  /// planning pass, which only sums sizes and reports nothing.
  /// </summary>
  internal static void CopyTree(string from, string original, string to, Report report,
      ImageProgress progress = null, bool live = false, bool incremental = false, BackupAccess access = null) {
    bool planning = to == null;
    FindData info;
    IntPtr search = FirstFile(Child(Native(from), "*"), out info);
    // On access denied (5), when backup access is enabled and the read is not live, the listing
    // comes from BackupAccess.ReadDirectory; each entry is turned into a FindData with split size
    // and write time so CopyTreeEntry treats it like a normal result.
    if (search == new IntPtr(-1)) { int first = Marshal.GetLastWin32Error();
      if (first == 5 && access != null && access.Enabled && !live) {
        try {
          foreach (BackupAccess.Entry entry in access.ReadDirectory(Native(from))) {
            FindData value = new FindData { Name = entry.Name, Attributes = entry.Attributes,
              SizeHigh = (uint)(entry.Length >> 32), SizeLow = (uint)entry.Length };
            value.Written.dwHighDateTime = (int)(entry.Written >> 32); value.Written.dwLowDateTime = (int)entry.Written;
            CopyTreeEntry(from, original, to, report, progress, live, incremental, access, value);
          }
          // A complete backup-access listing ends the walk; a Win32Exception from it falls through
          // to the normal folder error with its code, while an IOException is reported once as a
          // skip.
          return;
        }
        catch (Win32Exception backupError) { first = backupError.NativeErrorCode; }
        catch (IOException exception) { if (!planning) report.Skip(original, exception.Message, true); return; }
      }
      // Error 2 (not found) is ignored, for instance when the folder vanished after its parent was
      // listed; any other error is reported once for the whole folder.
      if (!planning && first != 2) report.Skip(original, "Dossier inaccessible : " + WindowsError(first), true);
      return;
    }
    // The first entry comes from FirstFile, so the do-while handles it before asking for the next.
    // Afterwards last error 18 (no more files) is the normal end; any other code means enumeration
    // stopped early and the folder is reported. FindClose runs even when cancellation leaves the
    // loop.
    try { do CopyTreeEntry(from, original, to, report, progress, live, incremental, access, info); while (NextFile(search, out info));
      int remaining = Marshal.GetLastWin32Error(); if (!planning && remaining != 18) report.Skip(original, "Énumération interrompue : " + WindowsError(remaining), true); }
    finally { FindClose(search); }
  }

  /// <summary>
  /// Handles one enumerated entry: ignores . and .., skips links, offline and sync-client entries,
  /// recurses into directories, and sends files either to the size total (planning) or to
  /// CopyEntry.
  /// </summary>
  static void CopyTreeEntry(string from, string original, string to, Report report, ImageProgress progress,
      bool live, bool incremental, BackupAccess access, FindData entry) {
    bool planning = to == null;
    if (entry.Name == "." || entry.Name == "..") return;
    string source = Child(original, entry.Name), input = Child(from, entry.Name);
    // Pause and stop are polled once per entry, so a stop request takes effect even in folders
    // holding only small or skipped files.
    if (progress != null) progress.Check();
    string output = planning ? null : Child(to, entry.Name);
    // 0x400 is the reparse-point attribute; links are skipped without following their targets.
    if ((entry.Attributes & 0x400) != 0 || SyncFile(entry.Attributes) || LocalStorage.IsSyncPath(source)) {
      if (!planning) report.Skip(source, "Lien, dossier synchronisé ou fichier hors ligne. Cible non suivie.", false);
    }
    else if ((entry.Attributes & 0x10) != 0) { int error;
      // In planning mode no directory is created and output stays null, but the recursive call
      // still runs so sizes are counted.
      if (!planning && !EnsureImageDirectory(output, incremental, out error)) {
        report.Skip(source, "Sous-dossier indisponible : " + WindowsError(error), true); return; }
      CopyTree(input, source, output, report, progress, live, incremental, access);
      // Only read-only, hidden, system, archive and not-content-indexed bits (0x2027) are carried
      // over, after the folder's contents are copied; a failure is reported and the copied
      // contents stay.
      uint keep = entry.Attributes & 0x2027;
      if (!planning && keep != 0 && !SetAttributes(Native(output), keep))
        report.Skip(source, "Attributs du dossier non conservés : " + WindowsError(Marshal.GetLastWin32Error()), true); }
    else { long size = ((long)entry.SizeHigh << 32) | entry.SizeLow;
      // The size is rebuilt from its 32-bit halves, e.g. SizeHigh 1 and SizeLow 16 give 4294967312
      // bytes. Planning requires a non-null progress.
      if (planning) progress.Add(size); else CopyEntry(input, source, output, report, progress, size, live, incremental, entry, access); }
  }

  /// <summary>
  /// Reads one path's metadata without opening it, by running FindFirstFileW on the exact name and
  /// closing the search at once. Returns false when the path is missing or is a directory, reparse
  /// point or offline entry (0x1410), so callers treat only ordinary files as present.
  /// </summary>
  static bool TryFileData(string path, out FindData entry) {
    IntPtr search = FirstFile(Native(path), out entry); if (search == new IntPtr(-1)) return false; FindClose(search);
    return (entry.Attributes & 0x1410) == 0; }
  /// <summary>
  /// Files count as the same when size and last write time match exactly; content is not compared.
  /// </summary>
  static bool SameFile(FindData left, FindData right) { return left.SizeHigh == right.SizeHigh && left.SizeLow == right.SizeLow &&
    left.Written.dwHighDateTime == right.Written.dwHighDateTime && left.Written.dwLowDateTime == right.Written.dwLowDateTime; }

  /// <summary>
  /// Copies one file into the image. Live reads take fresh metadata before copying and compare it
  /// again afterwards. In incremental mode an image file with the same size and write time counts
  /// as unchanged; otherwise the copy goes to a temporary name in the same folder and replaces the
  /// old file only after success, so a failed copy keeps the previous version. Early skips advance
  /// progress by the planned size to keep the percentage consistent.
  /// </summary>
  static void CopyEntry(string input, string original, string target, Report report, ImageProgress progress, long size,
      bool live, bool incremental, FindData source, BackupAccess access) {
    FindData same = source;
    // A file that disappeared since enumeration is skipped, and its planned size still counts as
    // processed.
    if (live && !TryFileData(input, out same)) { if (progress != null) progress.Advance(size); report.Skip(original, "Fichier introuvable avant la copie.", true); return; }
    FindData found = new FindData(); bool exists = incremental && TryFileData(target, out found);
    // Unchanged files skip the copy but still advance progress.
    if (exists) { if (SameFile(same, found)) { if (progress != null) progress.Advance(size); report.Unchanged++; return; } }
    else if (incremental && GetAttributes(Native(target)) != uint.MaxValue) {
      // The target exists but TryFileData rejected it, so it is a directory, link or offline
      // entry; it is reported, not replaced.
      if (progress != null) progress.Advance(size); report.Skip(original, "Le chemin existant dans l’image ne désigne pas un fichier ordinaire.", true); return; }
    // Incremental copies are written beside the target under a ".copytrail-<guid>.tmp" name so the
    // final replacement is a rename in the same folder; a new image writes straight to the target.
    string output = incremental ? target.Substring(0, target.LastIndexOf('\\') + 1) + ".copytrail-" + Guid.NewGuid().ToString("N") + ".tmp" : target;
    try {
      bool done; int error; bool viaBackupAccess = false;
      // CopyFileExW flag 1 makes the copy fail when the output already exists instead of
      // overwriting it.
      if (progress == null) { done = CopyFile(Native(input), Native(output), null, IntPtr.Zero, IntPtr.Zero, 1); error = Marshal.GetLastWin32Error(); }
      else done = progress.Copy(input, output, size, out error);
      // Access denied on a non-live read is retried through BackupAccess into a second temporary
      // file, which gets the source attributes except read-only (0x2026) and is renamed onto
      // output without replacing (flag 8, write-through). The stage file is deleted in finally,
      // which has nothing to remove once the rename moved it.
      if (!done && error == 5 && !live && access != null && access.Enabled) {
        string stage = target.Substring(0, target.LastIndexOf('\\') + 1) + ".copytrail-" + Guid.NewGuid().ToString("N") + ".tmp";
        try { BackupAccess.CopyData(Native(input), Native(stage), progress == null ? (Action)null : () => progress.Check()); uint keep = source.Attributes & 0x2026;
          if (keep != 0 && !SetAttributes(Native(stage), keep)) throw new Win32Exception();
          if (!MoveFile(Native(stage), Native(output), 8)) throw new Win32Exception(); done = true; if (progress != null) progress.Advance(size); viaBackupAccess = true; }
        catch (Win32Exception backupError) { error = backupError.NativeErrorCode; }
        catch (IOException exception) { report.Skip(original, "Lecture de sauvegarde échouée : " + exception.Message, true); return; }
        finally { DeleteFile(Native(stage)); } }
      // Final failure: the Win32 message and code are recorded and progress moves past the file.
      if (!done) { if (progress != null) progress.Advance(size); report.Skip(original, WindowsError(error), true); return; }
      // For live reads the source is checked again after the copy; any change in size or write
      // time marks the file as skipped, since the copy may mix old and new content.
      if (live && (!TryFileData(input, out FindData now) || !SameFile(same, now))) { report.Skip(original, "Le fichier a changé pendant la lecture directe.", true); return; }
      // MoveFileEx flags 9 mean replace existing plus write-through. It cannot replace a read-only
      // file, so the previous copy is set to normal first. When the move fails, the temporary copy
      // is deleted and the previous file stays.
      if (exists && (found.Attributes & 1) != 0) SetAttributes(Native(target), 0x80);
      // Flags 9 replace the previous image copy in one rename; on failure the temporary file is
      // removed by the finally block.
      if (incremental && !MoveFile(Native(output), Native(target), 9)) { report.Skip(original, "Remplacement impossible, copie précédente conservée : " + WindowsError(Marshal.GetLastWin32Error()), true); return; }
      // Updated counts only replacements of an existing image file, so Copied minus Updated is the
      // number of newly added files.
      report.Copied++; if (viaBackupAccess) report.CopiedViaBackupAccess++; if (exists) report.Updated++;
    } finally { if (incremental && GetAttributes(Native(output)) != uint.MaxValue) { SetAttributes(Native(output), 0x80); DeleteFile(Native(output)); } }
  }

  /// <summary>
  /// Runs a PowerShell script and returns its trimmed standard output. The Stop error preference
  /// makes a failing cmdlet end the process with a non-zero exit code, which becomes an IOException
  /// carrying standard error. -EncodedCommand expects Base64 of UTF-16LE text, hence
  /// Encoding.Unicode, and avoids quoting the script on the command line.
  /// </summary>
  static string RunStorage(string script) {
    string path = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
    string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'; " + script));
    using (Process process = Process.Start(new ProcessStartInfo(path,
        "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + encoded)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })) {
      // Standard error is drained asynchronously while standard output is read to the end; reading
      // the pipes one after the other could block if the child filled the unread one first.
      var error = process.StandardError.ReadToEndAsync();
      string output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      if (process.ExitCode != 0) throw new IOException("Stockage Windows : " + error.GetAwaiter().GetResult().Trim());
      return output.Trim();
    }
  }
  /// <summary>
  /// A single-quoted PowerShell literal does no expansion; an embedded quote, straight or
  /// typographic, is doubled, so D:\it's becomes 'D:\it''s'.
  /// </summary>
  static string PsPath(string path) { return "'" + Regex.Replace(path, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'"; }
  /// <summary>
  /// Script for a newly created image: mounts it read-write without a drive letter, confirms
  /// exactly one disk came from this image path and that it is a blank (RAW), non-system, non-boot
  /// disk on the expected bus type, then initializes GPT, creates one full-size partition and
  /// formats it NTFS labelled CopyTrail. Only the volume path is written to standard output. Any
  /// failure dismounts the image and rethrows, so RunStorage raises the error.
  /// </summary>
  internal static string MountScript(string path) { return
      "$p=" + PsPath(path) + @";
try {
    $image = Mount-DiskImage -ImagePath $p -Access ReadWrite -NoDriveLetter -PassThru
    if (!$image.Attached -or ![String]::Equals($image.ImagePath,$p,[StringComparison]::OrdinalIgnoreCase)) { throw 'Image non confirmée.' }
    $disk = @($image | Get-Disk)
    if ($disk.Count -ne 1 -or [int]$disk[0].CimInstanceProperties['BusType'].Value -ne 15 -or
        $disk[0].IsSystem -or $disk[0].IsBoot -or $disk[0].PartitionStyle -ne 'RAW') { throw 'Disque virtuel neuf non confirmé.' }
    $initialized = Initialize-Disk -InputObject $disk[0] -PartitionStyle GPT -PassThru
    if ($initialized.Number -ne $disk[0].Number -or [int]$initialized.CimInstanceProperties['BusType'].Value -ne 15) { throw 'Identité du disque modifiée.' }
    $part = New-Partition -InputObject $initialized -UseMaximumSize
    $check = Get-Partition -DiskNumber $initialized.Number -PartitionNumber $part.PartitionNumber
    if ($check.DiskNumber -ne $part.DiskNumber -or $check.Guid -ne $part.Guid -or [string]$check.DriveLetter -match '^[A-Z]$') {
        throw 'La partition virtuelle sans lettre ne peut pas être confirmée.'
    }
    $vol = @(Get-Volume -Partition $check)
    if ($vol.Count -ne 1) { throw 'Volume virtuel non confirmé.' }
    $formatted = @(Format-Volume -InputObject $vol[0] -FileSystem NTFS -NewFileSystemLabel CopyTrail -Confirm:$false)
    if ($formatted.Count -ne 1 -or $formatted[0].FileSystem -ne 'NTFS' -or [string]$formatted[0].DriveLetter -match '^[A-Z]$') {
        throw 'Volume virtuel NTFS sans lettre non confirmé.'
    }
    [Console]::Write([string]$formatted[0].Path)
} catch {
    Dismount-DiskImage -ImagePath $p -ErrorAction SilentlyContinue
    throw
}"; }
  /// <summary>
  /// Accepts only the exact form \\?\Volume{guid}\ : 10 prefix characters, a 38-character braced
  /// GUID and a trailing backslash make 49. Anything else from a script is treated as a failed
  /// mount.
  /// </summary>
  internal static bool IsVolumeGuidPath(string path) {
    Guid value;
    return path != null && path.Length == @"\\?\Volume".Length + 39 && path.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase) &&
      path.EndsWith(@"\", StringComparison.Ordinal) && Guid.TryParseExact(path.Substring(@"\\?\Volume".Length, 38), "B", out value) && value != Guid.Empty;
  }
  /// <summary>
  /// Script for reopening an existing incremental image. It refuses an image already attached in
  /// Windows, then checks that the mounted disk is writable GPT with exactly one partition of the
  /// listed GPT type and no drive letter, whose single volume is NTFS labelled CopyTrail with a
  /// volume GUID path. $mounted limits the dismount on failure to a mount this script made.
  /// </summary>
  internal static string MountExistingScript(string path) { return
      "$p=" + PsPath(path) + @";
$existing = Get-DiskImage -ImagePath $p
if ($existing.Attached) { throw 'Fermez le VHDX dans Windows avant de le mettre à jour.' }
$mounted = $false
try {
    $image = Mount-DiskImage -ImagePath $p -Access ReadWrite -NoDriveLetter -PassThru
    $mounted = $image.Attached
    if (!$mounted -or ![String]::Equals($image.ImagePath,$p,[StringComparison]::OrdinalIgnoreCase)) { throw 'Image non confirmée.' }
    $disk = @($image | Get-Disk)
    if ($disk.Count -ne 1 -or [int]$disk[0].CimInstanceProperties['BusType'].Value -ne 15 -or
        $disk[0].IsSystem -or $disk[0].IsBoot -or $disk[0].IsReadOnly -or $disk[0].PartitionStyle -ne 'GPT') { throw 'Disque virtuel CopyTrail non confirmé.' }
    $part = @(Get-Partition -DiskNumber $disk[0].Number | Where-Object {
        ([string]$_.GptType).Trim('{}') -eq 'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7'
    })
    if ($part.Count -ne 1 -or [string]$part[0].DriveLetter -match '^[A-Z]$') { throw 'Partition virtuelle sans lettre non confirmée.' }
    $vol = @(Get-Volume -Partition $part[0])
    if ($vol.Count -ne 1 -or $vol[0].FileSystem -ne 'NTFS' -or $vol[0].FileSystemLabel -ne 'CopyTrail' -or
        [string]$vol[0].Path -notmatch '^\\\\\?\\Volume\{[0-9a-f-]{36}\}\\$') { throw 'Volume NTFS CopyTrail non confirmé.' }
    [Console]::Write([string]$vol[0].Path)
} catch {
    if ($mounted) { Dismount-DiskImage -ImagePath $p -ErrorAction SilentlyContinue }
    throw
}"; }
  /// <summary>
  /// Detaches the image only when Windows reports it attached, so calling it again after a dismount
  /// does nothing.
  /// </summary>
  static void Dismount(string path) { RunStorage("$p=" + PsPath(path) + "; $image=Get-DiskImage -ImagePath $p; if ($image.Attached) { Dismount-DiskImage -ImagePath $p | Out-Null }"); }
  /// <summary>
  /// Mounts the image and returns its volume path; output that is not a volume GUID path counts as
  /// failure and the image is dismounted before throwing.
  /// </summary>
  static string MountImage(string path, bool existing) {
    string volume = RunStorage(existing ? MountExistingScript(path) : MountScript(path));
    if (!IsVolumeGuidPath(volume)) { Dismount(path); throw new IOException("Windows n’a pas fourni de chemin interne valide pour l’image."); }
    return volume;
  }
  /// <summary>
  /// Report file beside the image, e.g. parent D:\Saves and name X give D:\Saves\X.rapport.xml.
  /// </summary>
  internal static string ReportPath(string parent, string imageName) { return Path.Combine(parent, imageName + ".rapport.xml"); }
  /// <summary>
  /// Local timestamp plus a random GUID, so names sort by time and two runs in the same second
  /// still differ.
  /// </summary>
  static string FileName() { return "CopyTrail-Image-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N"); }
  /// <summary>
  /// The same source list gives the same image name, so later runs find and update it; trailing '='
  /// is dropped and '+' and '/' are replaced to keep the name filename-safe.
  /// </summary>
  internal static string IncrementalName(string[] sources) {
    string id = Backup.ProfileId(sources).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    return "CopyTrail-Incrementiel-" + id;
  }
  /// <summary>
  /// Whether an incremental image for these sources exists at the destination; an empty source list
  /// or any path or access error answers false instead of throwing.
  /// </summary>
  internal static bool HasIncrementalImage(string disk, string folder, string[] sources) {
    if (sources.Length == 0) return false;
    try { string parent = LocalStorage.DestinationPath(disk, folder), path = Path.Combine(parent, IncrementalName(sources) + ".vhdx"); LocalStorage.CheckPath(path); return File.Exists(Native(path)); }
    catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
  }
  /// <summary>
  /// Creates a temp folder named CopyTrail-Job- plus 32 hex digits, the exact pattern ReadJob
  /// accepts, writes the request into it and returns the folder path.
  /// </summary>
  internal static string WriteJob(VolumeImageJob job) {
    string folder = Path.Combine(Path.GetTempPath(), "CopyTrail-Job-" + Guid.NewGuid().ToString("N"));
    LocalStorage.CheckPath(folder); Directory.CreateDirectory(folder); Write(Path.Combine(folder, "request.xml"), job); return folder;
  }
  /// <summary>
  /// FileMode.CreateNew never overwrites: writing to a path that already exists throws IOException.
  /// </summary>
  static void Write<T>(string path, T data) { LocalStorage.CheckPath(path); using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) new XmlSerializer(typeof(T)).Serialize(stream, data); }
  /// <summary>
  /// Only a rooted folder matching the WriteJob pattern is accepted. The request is capped at 16
  /// MiB and parsed with DTDs prohibited and no resolver, so no external entities are loaded.
  /// </summary>
  static VolumeImageJob ReadJob(string folder) {
    if (folder == null || !Path.IsPathRooted(folder) || !Regex.IsMatch(Path.GetFileName(folder), "^CopyTrail-Job-[0-9a-f]{32}$")) throw new IOException("Paramètres de création d’image invalides.");
    string path = Path.Combine(folder, "request.xml"); LocalStorage.ValidateSource(path);
    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
      if (stream.Length > 16L * 1024 * 1024) throw new IOException("La liste des sources est trop longue.");
      XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
      try { return (VolumeImageJob)new XmlSerializer(typeof(VolumeImageJob)).Deserialize(reader); }
      finally { if (reader != null) reader.Dispose(); } }
  }
  /// <summary>
  /// Picks a unique name for a source in the image and records it in names. A drive root becomes
  /// "Disque D"; repeats get " (2)", " (3)" and so on before the extension, so a second Photos
  /// folder becomes "Photos (2)" and a second a.txt becomes "a (2).txt".
  /// </summary>
  internal static string SourceName(string source, bool directory, HashSet<string> names) {
    string root = Path.GetPathRoot(source), name = LocalStorage.Same(source, root) ? "Disque " + source[0] : Path.GetFileName(source.TrimEnd('\\'));
    string extension = directory ? "" : Path.GetExtension(name), basis = directory ? name : Path.GetFileNameWithoutExtension(name), candidate = name;
    for (int index = 2; !names.Add(candidate); index++) candidate = basis + " (" + index + ")" + extension;
    return candidate;
  }
  /// <summary>
  /// Handles one top-level source: redirected or offline sources are skipped, folders go to
  /// CopyTree and files to CopyEntry. A null target means planning, where only the size is added; a
  /// file whose metadata cannot be read counts 0 bytes, which Add raises to 1.
  /// </summary>
  internal static void CopySource(string input, string source, string target, uint attributes, Report report,
      ImageProgress progress = null, bool live = false, bool incremental = false, BackupAccess access = null) {
    if ((attributes & 0x400) != 0 || SyncFile(attributes)) { if (target != null) report.Skip(source, "Source redirigée ou hors ligne.", false); }
    else if ((attributes & 0x10) != 0) {
      CopyTree(input, source, target, report, progress, live, incremental, access); }
    else {
      FindData value;
      IntPtr search = FirstFile(Native(input), out value);
      long size = 0;
      if (search != new IntPtr(-1)) { FindClose(search); size = ((long)value.SizeHigh << 32) | value.SizeLow; }
      if (target == null) progress.Add(size);
      else if (search == new IntPtr(-1)) report.Skip(source, "Source inaccessible : " + WindowsError(Marshal.GetLastWin32Error()), true);
      else CopyEntry(input, source, target, report, progress, size, live, incremental, value, access);
    }
  }
  /// <summary>
  /// Returns the snapshot path. If the snapshot fails, only an exFAT source on a non-system volume
  /// falls back to the live path with an information note; every other failure is rethrown. Callers
  /// detect live reads by input equal to source.
  /// </summary>
  internal static string SourceInput(string source, string format, Func<string, string> snapshot, Report report) {
    try { return snapshot(source); }
    catch (IOException exception) { if (!string.Equals(format, "exFAT", StringComparison.OrdinalIgnoreCase) || LocalStorage.IsSystemLetter(Path.GetPathRoot(source))) throw;
      report.Notes.Add(new ReportLine { Path = source, Information = true, Time = DateTimeOffset.Now,
        Reason = "Volume exFAT lu directement après l’échec du cliché VSS. " + exception.Message }); return source; }
  }
  /// <summary>
  /// Builds one image on one destination and returns its report; IO, access, argument and
  /// cancellation exceptions are recorded there instead of propagating. Order: find and verify the
  /// volume, prepare the folder, take the incremental lock, resolve inputs, plan sizes for new
  /// images, create or reuse the VHDX, mount, copy each source, dismount, recheck the volume and
  /// rename into place.
  /// </summary>
  static Report CreateForDestination(CopyDestination profile, string[] sources, HashSet<uint> usedDisks,
      bool enforceDistinct, ShadowReads shadows, ImageProgress progress, bool incremental, bool existingOnly, BackupAccess access) {
    Report total = new Report { IsVolumeImage = true, IsIncrementalImage = incremental, SourcePaths = sources.ToArray(),
      ImageSource = sources.Length == 1 ? sources[0] : sources.Length + " sources" };
    DestinationResult result = new DestinationResult { Label = profile.ToString(), Volume = profile.Volume,
      RelativeFolder = profile.Folder, IsVolumeImage = true };
    total.Destinations.Add(result);
    // staged marks a newly created file; with dismounted and temporary it drives the cleanup after
    // the main try.
    string report = null, temporary = null, disk = null; bool dismounted = true, staged = false, stopped = false;
    FileStream operationLock = null;
    try {
      disk = LocalStorage.FindDestinationVolume(profile.Disk, profile.Volume);
      if (disk == null) throw new IOException("Disque de destination indisponible.");
      // With several destinations, usedDisks collects physical disks already used so two copies
      // never share one physical disk.
      if (enforceDistinct) { uint[] physical = LocalStorage.PhysicalDisks(disk);
        if (physical.Any(usedDisks.Contains)) throw new IOException("Ce volume partage le disque physique d’une autre destination.");
        usedDisks.UnionWith(physical); }
      string parent = LocalStorage.PrepareDestination(disk, profile.Volume, profile.Folder, sources);
      // Refuses a destination folder equal to a source or matched by Backup.Under against one,
      // which could copy the image into itself.
      if (sources.Any(source => LocalStorage.Same(source, parent) || Backup.Under(parent, source))) throw new IOException("Choisissez un emplacement en dehors des sources.");
      string stamp = incremental ? IncrementalName(sources) : FileName();
      // Incremental reports get the shared image name plus a fresh timestamp, so each update keeps
      // its own report beside the single image.
      report = ReportPath(parent, incremental ? stamp + "-" + FileName() : stamp);
      string final = Path.Combine(parent, stamp + ".vhdx");
      // The lock file is opened with no sharing and deleted on close, so another run on the same
      // incremental image cannot open it while this one holds it; it is disposed at the end of the
      // method.
      if (incremental) { string lockPath = Path.Combine(parent, stamp + ".lock"); LocalStorage.CheckPath(lockPath);
        operationLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
          FileShare.None, 4096, FileOptions.DeleteOnClose); LocalStorage.CheckPath(final); }
      // An existing final image is updated in place: it is mounted directly, with no planning pass
      // and no temporary file.
      bool updating = incremental && File.Exists(Native(final));
      if (existingOnly && !updating) throw new IOException("Aucune image incrémentielle existante pour ces sources.");
      // New images are built under an ".en-cours.vhdx" name and renamed only at the end.
      temporary = updating ? final : Path.Combine(parent, FileName() + ".en-cours.vhdx");
      Dictionary<string, string> inputs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      Dictionary<string, string> live = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      // inputs maps each readable source to its snapshot or live path; live maps a volume root to
      // its id when read directly, so a volume swap during copying is detected. Failing sources
      // are skipped one by one; only an empty result aborts.
      foreach (string source in sources) { progress.Check();
        try { LocalStorage.ValidateSource(source); string root = Path.GetPathRoot(source);
          string input = SourceInput(source, new DriveInfo(root).DriveFormat, shadows.SnapshotPath, total);
          if (GetAttributes(Native(input)) == uint.MaxValue) throw new IOException("Source inaccessible.");
          if (string.Equals(input, source, StringComparison.OrdinalIgnoreCase)) live[root] = LocalStorage.VolumeId(root);
          inputs.Add(source, input); }
        catch (IOException exception) { total.Skip(source, exception.Message, true); }
        catch (UnauthorizedAccessException exception) { total.Skip(source, exception.Message, true); } }
      if (inputs.Count == 0) throw new IOException("Aucune source n’a pu être lue.");
      // Planning pass: walks every readable source with a null target to sum sizes for the
      // percentage; updates skip it and show no percentage.
      if (!updating) { progress.Phase("Calcul du volume à copier…");
        foreach (string source in sources.Where(inputs.ContainsKey)) { progress.Check(); string input = inputs[source];
          uint attributes = GetAttributes(Native(input)); if (attributes != uint.MaxValue) CopySource(input, source, null, attributes, total, progress, false, false, access); } }
      progress.Phase(updating ? "Ouverture de l’image à mettre à jour…" : "Préparation du fichier VHDX…");
      // Capacity is 1 GiB plus the total size of each distinct source volume, capped at
      // 69,269,232,549,888 bytes (63 TiB), then rounded up to 4096. E.g. one 500,000,000,000-byte
      // volume gives 501,073,741,824, rounded to 501,073,743,872.
      ulong capacity = 1u << 30;
      foreach (string root in inputs.Keys.Select(Path.GetPathRoot).Distinct(StringComparer.OrdinalIgnoreCase)) capacity = Math.Min(69269232549888UL, capacity + (ulong)new DriveInfo(root).TotalSize);
      capacity = (capacity + 4095) / 4096 * 4096;
      if (!updating) { CreateEmpty(temporary, capacity); staged = true; }
      // dismounted is cleared right after mounting so the finally dismounts even if copying
      // throws.
      try { string volume = MountImage(temporary, updating); dismounted = false;
        if (updating) { total.Destination = final; total.ReusedImages = 1; }
        progress.Phase(updating ? "Comparaison et copie des fichiers modifiés…" : "Copie des fichiers dans le VHDX…", !updating);
        // Seeded with folders Windows keeps at a volume root, so sources with those names get a
        // numbered name.
        HashSet<string> plannedRoots = new HashSet<string>(new[] { "System Volume Information", "$RECYCLE.BIN" },
          StringComparer.OrdinalIgnoreCase);
        foreach (string source in sources.Where(inputs.ContainsKey)) { progress.Check(); string input = inputs[source];
          string root = Path.GetPathRoot(source); bool original = string.Equals(input, source, StringComparison.OrdinalIgnoreCase);
          // Checked before and after each live source: a changed volume id aborts the whole image,
          // since a different volume would now be read.
          if (original && LocalStorage.VolumeId(root) != live[root]) throw new IOException("Le volume source a changé pendant la lecture directe.");
          uint attributes = GetAttributes(Native(input));
          if (attributes == uint.MaxValue) { total.Skip(source, "Source inaccessible à la copie.", true); continue; }
          bool directory = (attributes & 0x10) != 0;
          // A single non-incremental whole-volume source is copied to the image root instead of
          // into a "Disque X" folder.
          bool rootCopy = !incremental && sources.Length == 1 && directory && LocalStorage.Same(source, Path.GetPathRoot(source));
          string parentFolder = volume;
          // With several sources, incremental images place each under "Source N", N being its
          // 1-based position in the list, with a fresh name set, so the layout matches between
          // runs with the same list order.
          if (incremental && sources.Length > 1) { parentFolder = Child(volume, "Source " + (Array.IndexOf(sources, source) + 1)); int error;
            if (!EnsureImageDirectory(parentFolder, updating, out error)) { total.Skip(source, "Dossier source indisponible · " + WindowsError(error), true); continue; } }
          string target = rootCopy ? volume : Child(parentFolder, SourceName(source, directory,
            incremental && sources.Length > 1 ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : plannedRoots));
          int directoryError;
          if (directory && !rootCopy && !EnsureImageDirectory(target, updating, out directoryError)) { total.Skip(source,
            "Dossier non créé dans l’image · " + WindowsError(directoryError), true); continue; }
          // updating, not incremental, is passed on, so a first incremental run copies like a new
          // image and comparisons start with the next run.
          CopySource(input, source, target, attributes, total, progress, original, updating, access);
          if (original && LocalStorage.VolumeId(root) != live[root]) throw new IOException("Le volume source a changé pendant la lecture directe.");
        }
        progress.Phase("Finalisation du fichier VHDX…");
      }
      finally { if (!dismounted || staged) { Dismount(temporary); dismounted = true; } }
      // force resets the check interval so a stop requested during finalisation is seen before the
      // rename.
      progress.Check(true);
      // The destination volume id is checked again before renaming, in case another disk now
      // answers at that path.
      if (LocalStorage.VolumeId(disk) != profile.Volume) throw new IOException("Le disque de destination a changé.");
      // A new image with any skip gets a "-partielle" name so it is not taken for a complete copy.
      if (!incremental && total.Skipped > 0) final = Path.Combine(parent, stamp + "-partielle.vhdx");
      if (!updating) { File.Move(Native(temporary), Native(final)); total.NewImages = 1; }
      total.Destination = final;
    }
    catch (OperationCanceledException) { stopped = true; total.Stopped = true; total.Skip("", "Sauvegarde VHDX arrêtée à la demande de l’utilisateur.", true); }
    catch (IOException exception) { total.Skip("", exception.Message, true); }
    catch (UnauthorizedAccessException exception) { total.Skip("", exception.Message, true); }
    catch (ArgumentException exception) { total.Skip("", exception.Message, true); }
    // The unfinished new image is removed only when it was dismounted and the same destination
    // volume is still present; otherwise it is kept and its path reported.
    if (staged && total.Destination == null) {
      try { if (!dismounted || LocalStorage.VolumeId(disk) != profile.Volume) throw new IOException("Démontage ou identité du disque non confirmé.");
        LocalStorage.CheckPath(temporary); File.Delete(temporary); }
      catch (Exception exception) { total.Skip(temporary, "Image temporaire conservée · " + exception.Message, true); }
    }
    result.Path = total.Destination; result.Copied = total.Copied; result.Unchanged = total.Unchanged; result.Skipped = total.Skipped;
    result.StateUtcTicks = DateTime.UtcNow.Ticks;
    if (total.CopiedViaBackupAccess > 0)
      total.Notes.Add(new ReportLine { Information = true, Time = DateTimeOffset.Now,
        Reason = total.CopiedViaBackupAccess + " fichiers protégés lus en mode sauvegarde. Les flux secondaires et les permissions d’origine ne sont pas garantis." });
    if (total.Destination == null || total.Notes.Any(note => note.Error))
      result.Error = stopped ? "Image arrêtée." : total.Destination == null ? "Image indisponible." : "Image avec des erreurs.";
    // The report is written beside the image; a failure to write it becomes an error on the
    // destination result.
    if (report != null) { try { Write(report, total); } catch (IOException exception) { total.Skip("", "Rapport non enregistré sur le disque : " + exception.Message, true); result.Error = exception.Message; } catch (UnauthorizedAccessException exception) { total.Skip("", "Rapport non enregistré sur le disque : " + exception.Message, true); result.Error = exception.Message; } }
    if (operationLock != null) operationLock.Dispose();
    return total;
  }
  /// <summary>
  /// The single destination entry saved by a finished destination, or null when its file is missing
  /// or unreadable.
  /// </summary>
  internal static DestinationResult ReadDestination(string folder, int index) {
    string path = Path.Combine(folder, "destination-" + index + ".xml"); if (!File.Exists(path)) return null;
    try { return ReadReport(path).Destinations.SingleOrDefault(); }
    catch (IOException) { return null; } catch (InvalidOperationException) { return null; }
  }
  /// <summary>
  /// Parses progress.txt, written by Publish as "index|percent|paused|phase\n". A missing trailing
  /// newline, wrong field count or percent outside -1..99 returns false, so a half-written line is
  /// ignored; -1 means no percentage. FileShare.Delete lets the writer replace the file while it is
  /// open here.
  /// </summary>
  internal static bool ReadProgress(string folder, out int index, out int percent, out bool paused, out string phase) {
    index = percent = -1; paused = false; phase = "";
    try {
      using (FileStream stream = new FileStream(Path.Combine(folder, "progress.txt"), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
      using (StreamReader reader = new StreamReader(stream)) {
        string text = reader.ReadToEnd();
        if (!text.EndsWith("\n", StringComparison.Ordinal)) return false;
        string[] parts = text.TrimEnd('\n').Split('|');
        if (parts.Length != 4 || !int.TryParse(parts[0], out index) ||
            !int.TryParse(parts[1], out percent) || percent < -1 || percent > 99) return false;
        paused = parts[2] == "1"; phase = parts[3]; return true;
      }
    }
    catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
  }
  /// <summary>
  /// Returns result.xml when the job finished; otherwise merges the destination files written so
  /// far and adds an error note that the job stopped early.
  /// </summary>
  internal static Report ReadResult(string folder, int count) {
    string path = Path.Combine(folder, "result.xml"); if (File.Exists(path)) return ReadReport(path);
    Report total = new Report { IsVolumeImage = true };
    for (int index = 0; index < count; index++) { string item = Path.Combine(folder, "destination-" + index + ".xml"); if (!File.Exists(item)) continue;
      Report value = ReadReport(item); if (total.SourcePaths == null) total.SourcePaths = value.SourcePaths;
      total.Copied += value.Copied; total.Updated += value.Updated; total.CopiedViaBackupAccess += value.CopiedViaBackupAccess; total.ReusedImages += value.ReusedImages; total.NewImages += value.NewImages;
      total.Unchanged += value.Unchanged; total.IsIncrementalImage |= value.IsIncrementalImage; total.Skipped += value.Skipped; total.Stopped |= value.Stopped;
      total.Destination = total.Destination ?? value.Destination; total.Destinations.AddRange(value.Destinations); total.Notes.AddRange(value.Notes); }
    total.Skip("", "Le travail VHDX a été interrompu avant de terminer toutes les destinations.", true); return total;
  }
  /// <summary>
  /// Same restricted XML settings as ReadJob.
  /// </summary>
  static Report ReadReport(string path) { LocalStorage.CheckPath(path); using (FileStream stream = File.OpenRead(path)) {
      XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
      try { return (Report)new XmlSerializer(typeof(Report)).Deserialize(reader); }
      finally { if (reader != null) reader.Dispose(); } } }
  /// <summary>
  /// Deletes only the file names the job uses, then the folder; if anything else remains,
  /// Directory.Delete fails and the folder stays, with errors swallowed.
  /// </summary>
  internal static void RemoveJob(string folder) {
    try { LocalStorage.CheckPath(folder); foreach (string path in Directory.EnumerateFiles(folder)) { string name = Path.GetFileName(path);
        if (name == "request.xml" || name == "result.xml" || name == "progress.txt" || name == "progress.tmp" || name == "pause" || name == "stop" || Regex.IsMatch(name, @"^destination-[0-9]+\.xml$")) File.Delete(path); } Directory.Delete(folder); }
    catch (IOException) { } catch (UnauthorizedAccessException) { }
  }
  /// <summary>
  /// Worker entry point; payload is the Base64 of the job folder path in UTF-8. Blank and repeated
  /// sources are dropped, and targets are kept only with a valid volume id, one per volume. Returns
  /// 0 for an image without error notes, 1 with errors, 2 when nothing usable was given or no image
  /// was produced, and 3 on any other exception.
  /// </summary>
  internal static int Execute(string payload) {
    try { string folder = Encoding.UTF8.GetString(Convert.FromBase64String(payload)); VolumeImageJob job = ReadJob(folder);
      string[] sources = (job.Sources ?? new string[0]).Where(source => !string.IsNullOrWhiteSpace(source)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
      CopyDestination[] targets = (job.Targets ?? new CopyDestination[0]).Where(target => target != null && LocalStorage.IsVolumeId(target.Volume)).GroupBy(target => target.Volume, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToArray();
      if (sources.Length == 0 || targets.Length == 0) return 2;
      HashSet<uint> used = new HashSet<uint>(); ImageProgress progress = new ImageProgress(folder);
      Report total = new Report { IsVolumeImage = true, IsIncrementalImage = job.Incremental, SourcePaths = sources.ToArray(), ImageSource = sources.Length == 1 ? sources[0] : sources.Length + " sources"
      };
      // BackupAccess and ShadowReads are shared by all destinations and disposed after the loop.
      using (BackupAccess backup = new BackupAccess())
      using (ShadowReads shadows = new ShadowReads())
      for (int index = 0; index < targets.Length; index++) {
        // Begin resets per-destination counters and publishes the first phase, which already sees
        // a stop request.
        try { progress.Begin(index); }
        catch (OperationCanceledException) {
          total.Stopped = true;
          total.Skip("", "Création des images restantes arrêtée à la demande de l’utilisateur.", true);
          break;
        }
        Report volume = CreateForDestination(targets[index], sources, used, targets.Length > 1, shadows, progress, job.Incremental, job.ExistingOnly, backup);
        // Each destination report is saved as soon as it is done, so ReadResult can rebuild a
        // partial result if the process ends early.
        Write(Path.Combine(folder, "destination-" + index + ".xml"), volume);
        total.Copied += volume.Copied; total.Updated += volume.Updated; total.CopiedViaBackupAccess += volume.CopiedViaBackupAccess; total.ReusedImages += volume.ReusedImages; total.NewImages += volume.NewImages;
        total.Unchanged += volume.Unchanged; total.Skipped += volume.Skipped; total.Stopped |= volume.Stopped;
        if (total.Destination == null) total.Destination = volume.Destination;
        total.Destinations.AddRange(volume.Destinations);
        // With several targets each note gets its destination label as prefix so merged notes stay
        // attributable.
        foreach (ReportLine note in volume.Notes) { note.Reason = (targets.Length == 1 ? "" : targets[index] + " · ") + note.Reason; total.Notes.Add(note); }
        // A stop inside one destination ends the job; later destinations are not attempted.
        if (volume.Stopped) break; }
      Write(Path.Combine(folder, "result.xml"), total);
      return total.Destination == null ? 2 : total.Notes.Any(note => note.Error) ? 1 : 0;
    } catch (Exception) { return 3; }
  }
  /// <summary>
  /// Progress and control channel for one job folder. total is the planned byte count and processed
  /// the bytes finished, both reset per destination. Writes to progress.txt are limited to one per
  /// 250 ms unless forced, and the pause and stop files are polled at most every 100 ms.
  /// </summary>
  internal sealed class ImageProgress {
    readonly string folder; long total, processed; int index; string phase;
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Starting below zero lets the first publish and first file check happen at once.
    /// </summary>
    long lastWrite = -250, lastCheck = -100;
    bool copying;
    internal ImageProgress(string folder) { this.folder = folder; }
    internal void Begin(int destination) { index = destination; total = processed = 0; Phase("Préparation du cliché Windows…"); }
    /// <summary>
    /// Each phase change is published immediately; a non-copying phase publishes -1 so readers show
    /// no percentage.
    /// </summary>
    internal void Phase(string message, bool copyingFiles = false) { phase = message; copying = copyingFiles; Publish(copying ? 0 : -1, false, true); Check(); }
    void Publish(int percent, bool paused, bool force = false) {
      if (!force && clock.ElapsedMilliseconds - lastWrite < 250) return; lastWrite = clock.ElapsedMilliseconds;
      string temporary = Path.Combine(folder, "progress.tmp");
      LocalStorage.CheckPath(temporary);
      // The line goes to a temporary file that is then renamed over progress.txt, so readers see
      // one complete line. Access denied (5) or sharing violation (32) while a reader holds the
      // file is retried up to five times 10 ms apart; if all fail, this update is dropped. Other
      // errors throw.
      using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
      using (StreamWriter writer = new StreamWriter(stream)) writer.Write(index + "|" + percent + "|" + (paused ? "1" : "0") + "|" + phase + "\n");
      try { string path = Path.Combine(folder, "progress.txt"); for (int attempt = 0; attempt < 5; attempt++) {
          if (MoveFile(temporary, path, 1)) return; int error = Marshal.GetLastWin32Error();
          if (error != 5 && error != 32) throw new IOException("Progression indisponible · " + WindowsError(error));
          Thread.Sleep(10); } }
      finally { File.Delete(temporary); } }
    bool Wait(long transferred, bool copying) {
      // Percent is processed plus the current file's transferred bytes over the planned total,
      // held at 99 until the end; e.g. total 1000, processed 400 and 100 transferred give 50.
      // Without a planned total it is 0, and outside copying -1.
      int percent = copying && total > 0 ? (int)Math.Min(99, 100 * (processed + transferred) / total) : copying ? 0 : -1;
      if (clock.ElapsedMilliseconds - lastCheck >= 100) {
        lastCheck = clock.ElapsedMilliseconds; string pause = Path.Combine(folder, "pause"), stop = Path.Combine(folder, "stop");
        if (File.Exists(stop)) return false;
        // While the pause file exists, the paused state is published and the loop sleeps in 100 ms
        // steps, still honouring stop; the unpaused state is published after.
        if (File.Exists(pause)) { Publish(percent, true, true); while (File.Exists(pause)) {
          if (File.Exists(stop)) return false; Thread.Sleep(100); } if (File.Exists(stop)) return false; Publish(percent, false, true); }
      }
      Publish(percent, false); return true;
    }
    internal void Check(bool force = false) { if (force) lastCheck = -100; if (!Wait(0, copying)) throw new OperationCanceledException(); }
    /// <summary>
    /// Each file counts at least 1 so zero-byte files still move the percentage; Add and Advance
    /// take the same size per file so processed stays within total.
    /// </summary>
    internal void Add(long size) { total += Math.Max(1, size); }
    internal void Advance(long size) { processed += Math.Max(1, size); }
    /// <summary>
    /// Copies with CopyFileExW (fail if output exists) and polls pause and stop from the callback.
    /// An exception cannot cross the native callback, so it is caught, the copy cancelled with 1
    /// and an IOException thrown afterwards; a stop cancels the same way and becomes
    /// OperationCanceledException. transferred is capped at size so a file larger than planned
    /// cannot exceed its share.
    /// </summary>
    internal bool Copy(string input, string output, long size, out int error) {
      if (!Wait(0, copying)) throw new OperationCanceledException();
      Exception failure = null; bool stopped = false;
      bool done = CopyFile(Native(input), Native(output), delegate (long length, long bytes, long streamSize, long streamTransferred, uint stream, uint reason,
          IntPtr source, IntPtr destination, IntPtr data) {
        try { stopped = !Wait(Math.Min(size, bytes), copying); } catch (Exception exception) { failure = exception; return 1; }
        return stopped ? 1u : 0u; }, IntPtr.Zero, IntPtr.Zero, 1);
      // The last error is read right after CopyFileExW, before any other call can overwrite it.
      error = Marshal.GetLastWin32Error();
      if (failure != null) throw new IOException("Suivi de la copie indisponible.", failure);
      if (stopped) throw new OperationCanceledException();
      if (done) Advance(size);
      return done;
    }
  }
}
