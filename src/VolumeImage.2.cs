using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32.SafeHandles;

static class VolumeImage {
 [StructLayout(LayoutKind.Sequential)]
 struct StorageType { public uint Device; public Guid Vendor; }
 [StructLayout(LayoutKind.Sequential)]
 struct CreateParameters {
  public Guid Id; public ulong Capacity; public uint BlockSize, SectorSize, PhysicalSectorSize;
  public IntPtr Parent, Source; public uint OpenFlags; public StorageType ParentStorage, SourceStorage; public Guid Resiliency;
 }
 [StructLayout(LayoutKind.Sequential)]
 struct VersionedCreateParameters { public uint Version; public CreateParameters Data; }
 [DllImport("virtdisk.dll", CharSet=CharSet.Unicode)]
 static extern uint CreateVirtualDisk(ref StorageType type, string path, uint access, IntPtr security, uint flags, uint providerFlags, ref VersionedCreateParameters parameters, IntPtr overlapped, out SafeFileHandle disk);
 [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
 struct FindData {
  public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Created; public System.Runtime.InteropServices.ComTypes.FILETIME Accessed; public System.Runtime.InteropServices.ComTypes.FILETIME Written;
  public uint SizeHigh, SizeLow, Reserved0, Reserved1;
  [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)] public string Name;
  [MarshalAs(UnmanagedType.ByValTStr, SizeConst=14)] public string Alternate;
 }
 [DllImport("kernel32.dll", EntryPoint="FindFirstFileW", CharSet=CharSet.Unicode, SetLastError=true)]
 static extern IntPtr FirstFile(string pattern, out FindData data);
 [DllImport("kernel32.dll", EntryPoint="FindNextFileW", CharSet=CharSet.Unicode, SetLastError=true)]
 static extern bool NextFile(IntPtr handle, out FindData data);
 [DllImport("kernel32.dll")]
 static extern bool FindClose(IntPtr handle);
 [DllImport("kernel32.dll", EntryPoint="CreateDirectoryW", CharSet=CharSet.Unicode, SetLastError=true)]
 static extern bool CreateDirectory(string path, IntPtr security);
 [DllImport("kernel32.dll", EntryPoint="SetFileAttributesW", CharSet=CharSet.Unicode, SetLastError=true)]
 static extern bool SetAttributes(string path, uint attributes);
 [DllImport("kernel32.dll", EntryPoint="GetFileAttributesW", CharSet=CharSet.Unicode, SetLastError=true)]
 static extern uint GetAttributes(string path);
 delegate uint CopyProgress(long size, long transferred, long streamSize, long streamTransferred, uint stream, uint reason, IntPtr source, IntPtr destination, IntPtr data);
 [DllImport("kernel32.dll", EntryPoint="CopyFileExW", CharSet=CharSet.Unicode, SetLastError=true)]
 static extern bool CopyFile(string input, string output, CopyProgress progress, IntPtr data, IntPtr cancel, uint flags);
 [DllImport("kernel32.dll", EntryPoint="MoveFileExW", CharSet=CharSet.Unicode, SetLastError=true)]
 static extern bool MoveFile(string input, string output, uint flags);

 /// <summary>
 /// The image is created with the default virtual storage type and only the capacity set. The
 /// handle is closed at once because the disk is mounted later through PowerShell.
 /// </summary>
 internal static void CreateEmpty(string path, ulong bytes) {
  StorageType type = new StorageType();
  VersionedCreateParameters parameters = new VersionedCreateParameters { Version=2, Data=new CreateParameters { Capacity=bytes } };
  SafeFileHandle disk;
  uint error=CreateVirtualDisk(ref type, path, 0, IntPtr.Zero, 0, 0, ref parameters, IntPtr.Zero, out disk);
  if (error!=0) { Win32Exception e=new Win32Exception((int)error); throw new IOException("Création du VHDX impossible : "+e.Message+" (0x"+error.ToString("X8")+").", e); }
  using (disk) { }
 }
 static string Native(string path) { return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path : @"\\?\"+path; }
 static string Child(string folder, string name) { return folder.TrimEnd('\\')+"\\"+name; }
 static string WindowsError(int error) { return new Win32Exception(error).Message+" (Windows "+error+")"; }
 static bool SyncFile(uint attributes) { return (attributes&0x00001000u)!=0; }
 internal static void CopyTree(string from, string original, string to, Report report, ImageProgress progress=null, bool live=false) {
  bool discover=to==null;
  FindData data;
  IntPtr handle=FirstFile(Child(Native(from),"*"), out data);
  if (handle==new IntPtr(-1)) {
   int error=Marshal.GetLastWin32Error();
   // During the count pass every failure is silent. A missing folder (error 2) is not reported in
   // either pass.
   if (!discover && error!=2) report.Skip(original, "Dossier inaccessible : "+WindowsError(error), true);
   return;
  }
  try {
   do {
    if (data.Name=="." || data.Name=="..") continue;
    string originalPath=Child(original, data.Name);
    string path=Child(from, data.Name);
    if (progress!=null) progress.Check(false);
    string target=discover?null:Child(to, data.Name);
    // Reparse points, offline files and sync folders are recorded without error and not followed,
    // so links cannot lead outside the tree or trigger downloads. During the count pass nothing is
    // reported.
    if ((data.Attributes & 0x00000400)!=0 || SyncFile(data.Attributes) || LocalStorage.IsSyncPath(originalPath)) { if(!discover)report.Skip(originalPath, "Lien, dossier synchronisé ou fichier hors ligne. Cible non suivie.", false); }
    else if ((data.Attributes & 16)!=0) {
     // When a subfolder cannot be created, only that subtree is skipped and the enumeration goes
     // on.
     if (!discover && !CreateDirectory(Native(target), IntPtr.Zero)) { report.Skip(originalPath, "Sous-dossier non créé : "+WindowsError(Marshal.GetLastWin32Error()), true); continue; }
     CopyTree(path, originalPath, target, report, progress, live);
     // The folder attributes are applied after its content is copied, so a read-only attribute
     // cannot block writes into it.
     uint keep=data.Attributes & 0x00002027u;
     if (!discover && keep!=0 && !SetAttributes(Native(target), keep)) report.Skip(originalPath, "Attributs du dossier non conservés : "+WindowsError(Marshal.GetLastWin32Error()), true);
    } else {
     long size=((long)data.SizeHigh << 32)|data.SizeLow;
     if (discover) progress.Add(size); else CopyEntry(path, originalPath, target, report, progress, size, live);
    }
   } while (NextFile(handle, out data));
   // FindNextFile ends with "no more files" (18) on a full listing. Any other code means the
   // listing stopped early.
   int scan=Marshal.GetLastWin32Error();
   if (!discover && scan!=18) report.Skip(original, "Énumération interrompue : "+WindowsError(scan), true);
  } finally { FindClose(handle); }
 }
 static bool TryFileData(string path, out FindData entry) {
  IntPtr handle=FirstFile(Native(path), out entry);
  if (handle==new IntPtr(-1)) return false;
  FindClose(handle);
  return (entry.Attributes & (0x0010u | 0x0400u | 0x1000u))==0;
 }
 static void CopyEntry(string input, string original, string target, Report report, ImageProgress progress, long size, bool live) {
  int error; FindData before=new FindData();
  // Files read directly, without a snapshot, have their size and write time taken before and after
  // the copy. Any difference, or a file that becomes a folder, link or offline file, marks the
  // copy as doubtful.
  if (live && !TryFileData(input, out before)) { report.Skip(original, "Fichier introuvable ou modifié avant la lecture directe.", true); return; }
  bool ok;
  // Without progress tracking, CopyFileEx is called with the fail-if-exists flag, so an existing
  // target is never overwritten.
  if (progress==null) { ok=CopyFile(Native(input), Native(target), null, IntPtr.Zero, IntPtr.Zero, 0x00000001); error=Marshal.GetLastWin32Error(); }
  else ok=progress.Copy(input, target, size, out error);
  if (!ok) { report.Skip(original, WindowsError(error), true); return; }
  if (live) {
   FindData after;
   if (!TryFileData(input, out after) || before.SizeHigh!=after.SizeHigh || before.SizeLow!=after.SizeLow || before.Written.dwHighDateTime!=after.Written.dwHighDateTime || before.Written.dwLowDateTime!=after.Written.dwLowDateTime) {
    report.Skip(original, "Le fichier a changé pendant la lecture directe. La copie présente dans l’image est à vérifier.", true); return;
   }
  }
  report.Copied++;
 }
 static string RunStorage(string script) {
  string powershell=Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
  // The script is sent as Base64 UTF-16LE through -EncodedCommand, which avoids quoting problems
  // in the command line. The prefix turns every PowerShell error into a non-zero exit code.
  string encoded=Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'; "+script));
  Process process=Process.Start(new ProcessStartInfo(powershell, "-NoLogo -NoProfile -NonInteractive -EncodedCommand "+encoded) { UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true });
  using (process) {
   // Standard error is read asynchronously while standard output is read to the end, so neither
   // pipe can fill up and block the child process.
   Task<string> errorTask=process.StandardError.ReadToEndAsync();
   string output=process.StandardOutput.ReadToEnd();
   process.WaitForExit();
   if (process.ExitCode!=0) throw new IOException("Stockage Windows : "+errorTask.GetAwaiter().GetResult().Trim());
   return output.Trim();
  }
 }
 static string PsPath(string path) { return "'"+path.Replace("'", "''")+"'"; }
 internal static string MountScript(string path) {
  // The single quotes in the path are doubled by PsPath, so the path stays one literal. Each step
  // checks that it is still working on the same new, raw, file-backed disk with no drive letter
  // before it initialises, partitions or formats it. On any failure the image is dismounted and
  // the error is thrown again.
  return "$p="+PsPath(path)+";\n"+
   "try {\n"+
   "    $image = Mount-DiskImage -ImagePath $p -Access ReadWrite -NoDriveLetter -PassThru\n"+
   "    if (!$image.Attached -or ![String]::Equals($image.ImagePath,$p,[StringComparison]::OrdinalIgnoreCase)) { throw 'Image non confirmée.' }\n"+
   "    $disk = @($image | Get-Disk)\n"+
   "    if ($disk.Count -ne 1 -or [int]$disk[0].CimInstanceProperties['BusType'].Value -ne 15 -or\n"+
   "        $disk[0].IsSystem -or $disk[0].IsBoot -or $disk[0].PartitionStyle -ne 'RAW') { throw 'Disque virtuel neuf non confirmé.' }\n"+
   "    $initialized = Initialize-Disk -InputObject $disk[0] -PartitionStyle GPT -PassThru\n"+
   "    if ($initialized.Number -ne $disk[0].Number -or [int]$initialized.CimInstanceProperties['BusType'].Value -ne 15) { throw 'Identité du disque modifiée.' }\n"+
   "    $part = New-Partition -InputObject $initialized -UseMaximumSize\n"+
   "    $check = Get-Partition -DiskNumber $initialized.Number -PartitionNumber $part.PartitionNumber\n"+
   "    if ($check.DiskNumber -ne $part.DiskNumber -or $check.Guid -ne $part.Guid -or [string]$check.DriveLetter -match '^[A-Z]$') {\n"+
   "        throw 'La partition virtuelle sans lettre ne peut pas être confirmée.'\n"+
   "    }\n"+
   "    $vol = @(Get-Volume -Partition $check)\n"+
   "    if ($vol.Count -ne 1) { throw 'Volume virtuel non confirmé.' }\n"+
   "    $formatted = @(Format-Volume -InputObject $vol[0] -FileSystem NTFS -NewFileSystemLabel CopyTrail -Confirm:$false)\n"+
   "    if ($formatted.Count -ne 1 -or $formatted[0].FileSystem -ne 'NTFS' -or [string]$formatted[0].DriveLetter -match '^[A-Z]$') {\n"+
   "        throw 'Volume virtuel NTFS sans lettre non confirmé.'\n"+
   "    }\n"+
   "    [Console]::Write([string]$formatted[0].Path)\n"+
   "} catch {\n"+
   "    Dismount-DiskImage -ImagePath $p -ErrorAction SilentlyContinue\n"+
   "    throw\n"+
   "}";
 }
 internal static bool IsVolumeGuidPath(string path) {
  Guid id;
  // The path must look exactly like \\?\Volume{guid}\ with a non-empty GUID. The 39 characters are
  // the 38-character braced GUID plus the trailing backslash.
  return path!=null && path.Length==@"\\?\Volume".Length+39 && path.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase) && path.EndsWith("\\", StringComparison.Ordinal) && Guid.TryParseExact(path.Substring(@"\\?\Volume".Length, 38), "B", out id) && id!=Guid.Empty;
 }
 static string MountAndFormat(string path) {
  string formatted=RunStorage(MountScript(path));
  if (!IsVolumeGuidPath(formatted)) throw new IOException("Windows n’a pas fourni de chemin interne valide pour l’image.");
  return formatted;
 }
 internal static string ReportPath(string parent, string imageName) { return Path.Combine(parent, imageName+".rapport.xml"); }
 static string FileName() { return "CopyTrail-Image-"+DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)+"-"+Guid.NewGuid().ToString("N"); }
 internal sealed class ImageProgress {
  /// <summary>
  /// The start values are one interval in the past, so the first Publish and the first check run at
  /// once instead of waiting 250 ms or 100 ms.
  /// </summary>
  readonly string folder; readonly Stopwatch clock=Stopwatch.StartNew(); long lastWrite=-250; long lastCheck=-100;
  long total, processed; int index; string phase; bool copying;
  internal ImageProgress(string folder) { this.folder=folder; }
  internal void Begin(int destination) { index=destination; total=processed=0; Phase("Préparation du cliché Windows…", false); }
  /// <summary>
  /// The phase is always published at once, even inside the throttle window, so a new phase label
  /// appears straight away. Copy phases start at 0 percent; other phases show no percentage.
  /// </summary>
  internal void Phase(string message, bool copyingFiles=false) { phase=message; copying=copyingFiles; Publish(copying?0:-1, false, true); Check(false); }
  void Publish(int percent, bool paused, bool force=false) {
   if (!force && clock.ElapsedMilliseconds-lastWrite<250) return;
   lastWrite=clock.ElapsedMilliseconds;
   string next=Path.Combine(folder, "progress.tmp");
   LocalStorage.CheckPath(next);
   // progress.tmp is opened with CreateNew, so a leftover file from an earlier write makes this
   // throw rather than mix two lines. The finally below deletes it whether or not the move
   // succeeds.
   using (FileStream stream=new FileStream(next, FileMode.CreateNew, FileAccess.Write, FileShare.None))
   using (StreamWriter writer=new StreamWriter(stream)) writer.Write(index+"|"+percent+"|"+(paused?"1":"0")+"|"+phase+"\n");
   try {
    string path=Path.Combine(folder, "progress.txt");
    // The reader opens progress.txt without sharing writes, so replacing it can fail briefly with
    // access denied (5) or a sharing violation (32). Those two errors are retried up to five
    // times, 10 ms apart. After that the method returns without publishing. Any other error
    // throws.
    for (int attempt=0; attempt<5; attempt++) {
     if (MoveFile(next, path, 0x00000001)) return;
     int error=Marshal.GetLastWin32Error();
     if (error!=5 && error!=32) throw new IOException("Progression indisponible · "+WindowsError(error));
     System.Threading.Thread.Sleep(10);
    }
   } finally { File.Delete(next); }
  }
  bool Wait(long transferred, bool copying) {
   // The percentage stays at or below 99 while copying; 100 is never published here, and
   // ReadProgress rejects anything above 99. -1 means there is no percentage, as in non-copy
   // phases. Example: processed 300, transferred 50, total 1000 gives 35.
   int percent=copying && total>0 ? (int)Math.Min(99, 100*(processed+transferred)/total) : copying ? 0 : -1;
   // The pause and stop files are polled at most every 100 ms so the per-chunk copy callback stays
   // cheap. Stop is checked before pause and again while paused, so a stop request ends a pause.
   if (clock.ElapsedMilliseconds-lastCheck>=100) {
    lastCheck=clock.ElapsedMilliseconds;
    string pause=Path.Combine(folder, "pause"), stop=Path.Combine(folder, "stop");
    if (File.Exists(stop)) return false;
    if (File.Exists(pause)) {
     Publish(percent, true, true);
     while (File.Exists(pause)) { if (File.Exists(stop)) return false; System.Threading.Thread.Sleep(100); }
     if (File.Exists(stop)) return false;
     Publish(percent, false, true);
    }
   }
   Publish(percent, false);
   return true;
  }
  /// <summary>
  /// force clears the 100 ms throttle so a pending stop or pause is seen before an irreversible
  /// step, such as renaming the finished image.
  /// </summary>
  internal void Check(bool force=false) { if (force) lastCheck=-100; if (!Wait(0, copying)) throw new OperationCanceledException(); }
  /// <summary>
  /// Files count at least one unit, so a tree of empty files still has a non-zero total and can
  /// show progress.
  /// </summary>
  internal void Add(long size) { total+=Math.Max(1, size); }
  internal bool Copy(string input, string output, long size, out int error) {
   if (!Wait(0, true)) throw new OperationCanceledException();
   Exception failure=null; bool stopped=false;
   // The callback runs on this thread inside CopyFileEx. Exceptions cannot cross the native
   // boundary, so they are stored and the copy is cancelled by returning 1. They are rethrown once
   // CopyFileEx has returned.
   bool ok=CopyFile(Native(input), Native(output), delegate(long length, long bytes, long sl, long sb, uint sn, uint reason, IntPtr src, IntPtr dst, IntPtr data) {
    // The reported byte count is capped at the size found during the count pass, so a file that
    // grew since then cannot push this file past its share of the total.
    try { stopped=!Wait(Math.Min(size, bytes), true); }
    catch (Exception e) { failure=e; return 1u; }
    return stopped ? 1u : 0;
   }, IntPtr.Zero, IntPtr.Zero, 0x00000001);
   error=Marshal.GetLastWin32Error();
   if (failure!=null) throw new IOException("Suivi de la copie indisponible.", failure);
   if (stopped) throw new OperationCanceledException();
   processed+=Math.Max(1, size);
   // Bytes are counted only after a successful return, so a failed copy leaves the percentage
   // unchanged. Each file counts at least 1, matching Add, so empty files still move the total
   // forward.
   return ok;
  }
 }
 static Report CreateForDestination(CopyDestination profile, string[] sources, HashSet<uint> usedDisks, bool enforceDistinct, ShadowReads shadows, ImageProgress progress) {
  Report report=new Report { IsVolumeImage=true, SourcePaths=sources.ToArray(), ImageSource=sources.Length==1 ? sources[0] : sources.Length+" sources" };
  DestinationResult result=new DestinationResult { Label=profile.ToString(), Volume=profile.Volume, RelativeFolder=profile.Folder, IsVolumeImage=true };
  report.Destinations.Add(result); string reportPath=null, incomplete=null, disk=null; bool safe=true, created=false, stopped=false;
  try {
   disk=LocalStorage.FindDestinationVolume(profile.Disk, profile.Volume);
   if (disk==null) throw new IOException("Disque de destination indisponible.");
   if (enforceDistinct) {
    uint[] disks=LocalStorage.PhysicalDisks(disk);
    // When there are several destinations, each must sit on physical disks that no earlier
    // destination uses. The disk numbers of this destination are then recorded for the next one.
    if (disks.Any(usedDisks.Contains)) throw new IOException("Ce volume partage le disque physique d’une autre destination.");
    usedDisks.UnionWith(disks);
   }
   string destination=LocalStorage.PrepareDestination(disk, profile.Volume, profile.Folder, sources);
   // The destination may not equal or lie under any source; otherwise the image would be copied
   // into itself.
   if (sources.Any(source => LocalStorage.Same(source, destination) || Backup.Under(destination, source))) throw new IOException("Choisissez un emplacement en dehors des sources.");
   string file=FileName(); reportPath=ReportPath(destination, file);
   string partial=Path.Combine(destination, file+".vhdx"); incomplete=Path.Combine(destination, file+".en-cours.vhdx");
   var snapshots=new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); var roots=new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
   foreach (string source in sources) {
    progress.Check();
    try {
     LocalStorage.ValidateSource(source);
     string root=Path.GetPathRoot(source); string format=new DriveInfo(root).DriveFormat; string input=SourceInput(source, format, shadows.SnapshotPath, report);
     if (GetAttributes(Native(input))==uint.MaxValue) throw new IOException("Source inaccessible.");
     // The volume identity is recorded only for sources that will be read directly, so the copy
     // phase can detect a changed volume.
     if (string.Equals(input, source, StringComparison.OrdinalIgnoreCase)) roots[root]=LocalStorage.VolumeId(root);
     snapshots.Add(source, input);
    } catch (IOException e) { report.Skip(source, e.Message, true); }
    catch (UnauthorizedAccessException e) { report.Skip(source, e.Message, true); }
   }
   if (snapshots.Count==0) throw new IOException("Aucune source n’a pu être lue.");
   progress.Phase("Calcul du volume à copier…");
   foreach (string source in sources.Where(snapshots.ContainsKey)) {
    progress.Check();
    string input=snapshots[source]; uint attributes=GetAttributes(Native(input));
    if (attributes!=uint.MaxValue) CopySource(input, source, null, attributes, report, progress);
   }
   progress.Phase("Préparation du fichier VHDX…");
   // The size is 1 GiB of headroom plus the full size of every distinct source volume, clamped to
   // a fixed ceiling. Example: one 500 GiB volume gives 501 GiB. The result is then rounded up to
   // a multiple of 4096 bytes.
   ulong capacity=1024UL*1024*1024;
   foreach (string path in snapshots.Keys.Select(Path.GetPathRoot).Distinct(StringComparer.OrdinalIgnoreCase)) {
    DriveInfo volume=new DriveInfo(path); capacity=Math.Min(69269232549888UL, capacity+(ulong)volume.TotalSize);
   }
   capacity=(capacity+4095UL)/4096UL*4096UL;
   CreateEmpty(incomplete, capacity); created=true;
   try {
    // safe becomes false before mounting and becomes true again only after the dismount script has
    // run. If the dismount throws, safe stays false and the cleanup below keeps the temporary
    // image instead of deleting a file that may still be attached.
    safe=false; string root2=MountAndFormat(incomplete);
    progress.Phase("Copie des fichiers dans le VHDX…", true);
    // The names start out taken by the system folders an NTFS root can hold, so a source with one
    // of those names gets a numbered name instead.
    var names=new HashSet<string>(new[] { "System Volume Information", "$RECYCLE.BIN" }, StringComparer.OrdinalIgnoreCase);
    foreach (string source in sources.Where(snapshots.ContainsKey)) {
     progress.Check();
     string input=snapshots[source], root=Path.GetPathRoot(source);
     bool liveWhole=string.Equals(input, source, StringComparison.OrdinalIgnoreCase);
     // A source read directly, without a snapshot, is only accepted if its volume identity matches
     // the one recorded when it was validated. The check runs both before and after the copy, so a
     // volume swapped mid-copy fails the whole image.
     if (liveWhole && LocalStorage.VolumeId(root)!=roots[root]) throw new IOException("Le volume source a changé pendant la lecture directe.");
     uint attributes=GetAttributes(Native(input));
     if (attributes==uint.MaxValue) { report.Skip(source, "Source inaccessible à la copie.", true); continue; }
     bool directory=(attributes & 16)!=0;
     // The content goes straight into the image root only for a single source that is itself a
     // volume root. Otherwise each source gets its own named folder or file, so several sources
     // cannot mix.
     bool wholeRoot=sources.Length==1 && directory && LocalStorage.Same(source, Path.GetPathRoot(source));
     string target=wholeRoot ? root2 : Child(root2, SourceName(source, directory, names));
     if (directory && !wholeRoot && !CreateDirectory(target, IntPtr.Zero)) { report.Skip(source, "Dossier non créé dans l’image · "+WindowsError(Marshal.GetLastWin32Error()), true); continue; }
     CopySource(input, source, target, attributes, report, progress, liveWhole);
     if (liveWhole && LocalStorage.VolumeId(root)!=roots[root]) throw new IOException("Le volume source a changé pendant la lecture directe.");
    }
    progress.Phase("Finalisation du fichier VHDX…");
   } finally {
    RunStorage("$p="+PsPath(incomplete)+"; $image=Get-DiskImage -ImagePath $p; if ($image.Attached) { Dismount-DiskImage -ImagePath $p | Out-Null }");
    safe=true;
   }
   progress.Check(true);
   // Before the image is renamed, the destination volume must still have the identity chosen in
   // the profile. Otherwise this throws, and the cleanup leaves the file in place.
   if (LocalStorage.VolumeId(disk)!=profile.Volume) throw new IOException("Le disque de destination a changé.");
   // Any skipped entry gives the image a "-partielle" name, so an incomplete image is visible from
   // its file name alone.
   if (report.Skipped>0) partial=Path.Combine(destination, file+"-partielle.vhdx");
   File.Move(incomplete, partial);
   report.Destination=partial;
  } catch (OperationCanceledException) {
   stopped=true; report.Stopped=true; report.Skip("", "Création de l’image arrêtée à la demande de l’utilisateur.", true);
  } catch (IOException e) { report.Skip("", e.Message, true); }
  catch (UnauthorizedAccessException e) { report.Skip("", e.Message, true); }
  catch (ArgumentException e) { report.Skip("", e.Message, true); }
  // Only an image this run created and did not finish is deleted. The deletion also requires a
  // confirmed dismount and the same destination volume identity.
  if (created && report.Destination==null) {
   try {
    if (!safe || LocalStorage.VolumeId(disk)!=profile.Volume) throw new IOException("Démontage ou identité du disque non confirmé.");
    LocalStorage.CheckPath(incomplete); File.Delete(incomplete);
   } catch (Exception e) { report.Skip(incomplete, "Image temporaire conservée · "+e.Message, true); }
  }
  result.Path=report.Destination; result.Copied=report.Copied; result.Skipped=report.Skipped; result.StateUtcTicks=DateTime.UtcNow.Ticks;
  if (report.Destination==null || report.Notes.Any(note=>note.Error)) result.Error=stopped ? "Image arrêtée." : report.Destination==null ? "Image non créée." : "Image créée avec des erreurs.";
  if (reportPath!=null) { try { Write(reportPath, report); } catch (IOException e) { report.Skip("", "Rapport non enregistré sur le disque : "+e.Message, true); result.Error=e.Message; } catch (UnauthorizedAccessException e) { report.Skip("", "Rapport non enregistré sur le disque : "+e.Message, true); result.Error=e.Message; } }
  return report;
 }
 static void Write<T>(string path, T data) {
  LocalStorage.CheckPath(path);
  using (FileStream file=new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) new XmlSerializer(typeof(T)).Serialize(file, data);
 }
 static VolumeImageJob ReadJob(string folder) {
  // Only a rooted folder named like WriteJob's folders is accepted. The request file is limited to
  // 16 MiB, and DTDs and external resolution are turned off.
  if (folder==null || !Path.IsPathRooted(folder) || !Regex.IsMatch(Path.GetFileName(folder), "^CopyTrail-Job-[0-9a-f]{32}$")) throw new IOException("Paramètres de création d’image invalides.");
  string path=Path.Combine(folder, "request.xml");
  LocalStorage.ValidateSource(path);
  using (FileStream file=new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
   if (file.Length>16777216) throw new IOException("La liste des sources est trop longue.");
   using (XmlReader reader=XmlReader.Create(file, new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit, XmlResolver=null })) return (VolumeImageJob)new XmlSerializer(typeof(VolumeImageJob)).Deserialize(reader);
  }
 }
 internal static string WriteJob(VolumeImageJob job) {
  string folder=Path.Combine(Path.GetTempPath(), "CopyTrail-Job-"+Guid.NewGuid().ToString("N"));
  LocalStorage.CheckPath(folder);
  Directory.CreateDirectory(folder);
  Write(Path.Combine(folder, "request.xml"), job);
  return folder;
 }
 internal static string SourceName(string source, bool directory, HashSet<string> names) {
  string first=LocalStorage.Same(source, Path.GetPathRoot(source)) ? "Disque "+source[0] : Path.GetFileName(source.TrimEnd('\\'));
  string extension=directory ? "" : Path.GetExtension(first);
  string baseName=directory ? first : Path.GetFileNameWithoutExtension(first);
  string candidate=first;
  // Duplicate names get " (2)", " (3)" and so on before the extension. Example: a second "a.txt"
  // becomes "a (2).txt".
  for (int i=2; !names.Add(candidate); i++) candidate=baseName+" ("+i+")"+extension;
  return candidate;
 }
 internal static void CopySource(string input, string source, string target, uint attributes, Report report, ImageProgress progress=null, bool live=false) {
  if ((attributes & 0x00000400)!=0 || SyncFile(attributes)) { if(target!=null)report.Skip(source, "Source redirigée ou hors ligne.", false); }
  else if ((attributes & 16)!=0) CopyTree(input, source, target, report, progress, live);
  else {
   FindData data; IntPtr handle=FirstFile(Native(input), out data); long size=0;
   if (handle!=new IntPtr(-1)) { FindClose(handle); size=((long)data.SizeHigh << 32)|data.SizeLow; }
   if (target==null) progress.Add(size); else CopyEntry(input, source, target, report, progress, size, live);
  }
 }
 internal static string SourceInput(string source, string format, Func<string,string> snapshot, Report report) {
  try { return snapshot(source); }
  catch (IOException e) {
   // Falling back to a direct read is allowed only for an exFAT volume that is not the system
   // drive. Every other snapshot failure is passed on to the caller.
   if (!string.Equals(format, "exFAT", StringComparison.OrdinalIgnoreCase) || LocalStorage.IsSystemLetter(Path.GetPathRoot(source))) throw;
   report.Notes.Add(new ReportLine { Path=source, Information=true, Time=DateTimeOffset.Now, Reason="Volume exFAT lu directement après l’échec du cliché VSS. "+e.Message });
   return source;
  }
 }
 internal static int Execute(string payload) {
  try {
   string folder=Encoding.UTF8.GetString(Convert.FromBase64String(payload));
   VolumeImageJob request=ReadJob(folder);
   // Blank and duplicate sources are dropped, and only the first profile for each volume identity
   // is kept.
   string[] sources=(request.Sources ?? new string[0]).Where(source=>!string.IsNullOrWhiteSpace(source)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
   CopyDestination[] profiles=(request.Targets ?? new CopyDestination[0]).Where(target=>target!=null && LocalStorage.IsVolumeId(target.Volume)).GroupBy(target=>target.Volume, StringComparer.OrdinalIgnoreCase).Select(group=>group.First()).ToArray();
   // Exit codes: 0 for success, 1 for an image created with errors, 2 when nothing was created or
   // the input was empty, 3 when the job itself failed.
   if (sources.Length==0 || profiles.Length==0) return 2;
   var usedDisks=new HashSet<uint>(); var progress=new ImageProgress(folder);
   var summary=new Report { IsVolumeImage=true, SourcePaths=sources.ToArray(), ImageSource=sources.Length==1 ? sources[0] : sources.Length+" sources" };
   using (var shadows=new ShadowReads()) {
    for (int index=0; index<profiles.Length; index++) {
     // A stop requested between destinations ends the loop before the next one starts.
     try { progress.Begin(index); } catch (OperationCanceledException) { summary.Stopped=true; summary.Skip("", "Création des images restantes arrêtée à la demande de l’utilisateur.", true); break; }
     Report result=CreateForDestination(profiles[index], sources, usedDisks, profiles.Length>1, shadows, progress);
     // Each destination's report is saved as soon as it is done, so ReadResult can rebuild a
     // summary if the process ends before result.xml is written.
     Write(Path.Combine(folder, "destination-"+index+".xml"), result);
     summary.Copied+=result.Copied; summary.Skipped+=result.Skipped; summary.Stopped|=result.Stopped; summary.Destination=summary.Destination ?? result.Destination; summary.Destinations.AddRange(result.Destinations);
     foreach (ReportLine note in result.Notes) { note.Reason=profiles.Length==1 ? note.Reason : profiles[index]+" · "+note.Reason; summary.Notes.Add(note); }
     if (result.Stopped) break;
    }
   }
   Write(Path.Combine(folder, "result.xml"), summary);
   return summary.Destination==null ? 2 : summary.Notes.Any(note=>note.Error) ? 1 : 0;
  } catch (Exception) { return 3; }
 }
 internal static DestinationResult ReadDestination(string folder, int index) {
  string path=Path.Combine(folder, "destination-"+index+".xml"); if (!File.Exists(path)) return null;
  try { return ReadReport(path).Destinations.SingleOrDefault(); } catch (IOException) { return null; } catch (InvalidOperationException) { return null; }
 }
 internal static bool ReadProgress(string folder, out int index, out int percent, out bool paused, out string phase) {
  index=percent=-1; paused=false; phase="";
  try {
   using (FileStream file=new FileStream(Path.Combine(folder, "progress.txt"), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
   using (StreamReader reader=new StreamReader(file)) {
    string text=reader.ReadToEnd();
    if (!text.EndsWith("\n", StringComparison.Ordinal)) return false;
    string[] fields=text.TrimEnd('\n').Split('|');
    // A line without its final newline, or with the wrong number of fields, is treated as not
    // ready yet.
    if (fields.Length!=4 || !int.TryParse(fields[0], out index) || !int.TryParse(fields[1], out percent) || percent<-1 || percent>99) return false;
    paused=fields[2]=="1"; phase=fields[3]; return true;
   }
  } catch (IOException) { return false; }
  catch (UnauthorizedAccessException) { return false; }
 }
 internal static Report ReadResult(string folder, int count) {
  string path=Path.Combine(folder, "result.xml"); if (File.Exists(path)) return ReadReport(path);
  Report combined=new Report { IsVolumeImage=true };
  for (int index=0; index<count; index++) {
   string destination=Path.Combine(folder, "destination-"+index+".xml"); if (!File.Exists(destination)) continue;
   Report result=ReadReport(destination);
   if (combined.SourcePaths==null) combined.SourcePaths=result.SourcePaths;
   combined.Copied+=result.Copied; combined.Skipped+=result.Skipped; combined.Stopped|=result.Stopped; combined.Destination=combined.Destination ?? result.Destination;
   combined.Destinations.AddRange(result.Destinations); combined.Notes.AddRange(result.Notes);
  }
  // The summary is only rebuilt from destination files when result.xml is missing, so it is always
  // marked as interrupted.
  combined.Skip("", "Le travail VHDX a été interrompu avant de terminer toutes les destinations.", true);
  return combined;
 }
 static Report ReadReport(string path) {
  LocalStorage.CheckPath(path);
  using (FileStream file=File.OpenRead(path)) using (XmlReader reader=XmlReader.Create(file, new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit, XmlResolver=null })) return (Report)new XmlSerializer(typeof(Report)).Deserialize(reader);
 }
 internal static void RemoveJob(string folder) {
  try {
   LocalStorage.CheckPath(folder);
   // Only file names this job writes are deleted. Directory.Delete then fails on any other file,
   // and that failure is ignored.
   foreach (string path in Directory.EnumerateFiles(folder)) { string name=Path.GetFileName(path); if (name=="request.xml" || name=="result.xml" || name=="progress.txt" || name=="progress.tmp" || name=="pause" || name=="stop" || Regex.IsMatch(name, @"^destination-[0-9]+\.xml$")) File.Delete(path); }
   Directory.Delete(folder);
  } catch (IOException) { } catch (UnauthorizedAccessException) { }
 }
}
