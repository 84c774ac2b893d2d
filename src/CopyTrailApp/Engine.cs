/*
 * Copies chosen source files and folders into a new timestamped folder on a backup disk, or
 * refreshes an earlier backup folder in place, and records each copy, skip and failure in a
 * Report. Run checks the disk and picks or checks the destination. It gathers entries through
 * CollectSources and the recursive Scan, then copies each file into a temporary file that is
 * renamed into place. Locked files are retried briefly and then read through a shadow reader. Run
 * calls Progress and Space without a null check, and calls Snapshot for a new folder, so these
 * must be set first.
 */
using Microsoft.Win32;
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
using System.Windows.Forms;
using System.Xml.Serialization;

namespace CopyTrailApp {
#region Backup engine
/// <summary>
/// One entry to copy: Relative is its path under the backup folder, Directory marks an empty folder
/// to recreate as is, and Length is the size seen at scan time.
/// </summary>
internal class JobFile { public string Input,Relative; public bool Directory,WholeVolume; public long Length; }
/// <summary>
/// Time is written to XML as round-trip "o" text in the invariant culture so its offset survives;
/// text that fails to parse leaves Time at its default.
/// </summary>
public class ReportLine { public string Path,Reason; [XmlIgnore] public DateTimeOffset Time; public bool Error,Information; [XmlElement("Time")]public string SerializedTime { get { return Time.ToString("o",CultureInfo.InvariantCulture); } set { DateTimeOffset parsed; if(DateTimeOffset.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out parsed))Time=parsed; } } }
/// <summary>
/// Skip counts the entry and adds a note; Run writes the profile marker only when no note has Error
/// set, so the error flag matters beyond display.
/// </summary>
public class Report { public int Copied,Skipped,Unchanged,CopiedFromSnapshot; public string Destination,Baseline,ImageSource; public bool IsVolumeImage,Stopped; public string[] SourcePaths; public void Skip(string path,string why,bool error=false){Skipped++;Notes.Add(new ReportLine{Path=path,Reason=why,Time=DateTimeOffset.Now,Error=error});} public List<ReportLine> Notes=new List<ReportLine>(); public List<DestinationResult> Destinations=new List<DestinationResult>(); }
class Backup {
 /// <summary>
 /// For a whole-volume source only ReparsePoint and Offline from this set apply; see IsExcluded.
 /// </summary>
 const FileAttributes Excluded=FileAttributes.Hidden|FileAttributes.System|FileAttributes.ReparsePoint|FileAttributes.Offline;
 /// <summary>
 /// The date part has fixed-width fields, most significant first, so ordinal text order equals time
 /// order.
 /// </summary>
 public const string Prefix="CopyTrail ",LegacyPrefix="Sillage ",DateFormat="yyyy-MM-dd_HH-mm-ss-fff";
 const string ProfileMarker=".sillage-profile";
 /// <summary>
 /// Progress gets a label and a percent from 0 to 100; Space gets the destination and the bytes
 /// needed and returns false to cancel; Snapshot gets each newly created backup folder.
 /// </summary>
 public Action<string,int> Progress; public Func<string,long,bool> Space; public Action<string> Snapshot; public byte[] FolderIcon;
 public bool UseWriteCache=true;
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool GetDiskFreeSpaceEx(string folder,out ulong available,out ulong total,out ulong free);
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool MoveFileEx(string existing,string replacement,uint flags);
 public Report CurrentReport { get; private set; }
 /// <summary>
 /// A trailing backslash is forced because the call expects a directory; the result is the bytes
 /// the caller may use, clamped to long.MaxValue.
 /// </summary>
 public static long FreeSpace(string folder){ulong available,total,free;if(!GetDiskFreeSpaceEx(folder.TrimEnd('\\')+"\\",out available,out total,out free))throw new IOException("Impossible de mesurer l’espace libre sur "+folder);return available>long.MaxValue?long.MaxValue:(long)available;}
 /// <summary>
 /// The appended backslash stops "D:\Data2" from counting as under "D:\Data"; a path equal to the
 /// parent is not under it either.
 /// </summary>
 public static bool Under(string path,string parent) { string p=Path.GetFullPath(parent).TrimEnd('\\')+"\\"; return Path.GetFullPath(path).StartsWith(p,StringComparison.OrdinalIgnoreCase); }
 public static void CheckPath(string path) { LocalStorage.CheckPath(path); }
 internal static bool IsExcluded(FileAttributes attributes,bool wholeVolume) { FileAttributes match=wholeVolume?(FileAttributes.ReparsePoint|FileAttributes.Offline):Excluded; return (attributes&match)!=0; }
 /// <summary>
 /// Only files and empty folders are recorded; a non-empty folder is rebuilt from its children's
 /// paths. Sync-folder and attribute skips are plain notes, while an IO or access failure skips
 /// just that entry's subtree as an error.
 /// </summary>
 static void Scan(string path,string relative,List<JobFile> files,Report report,bool wholeVolume) {
  try { if(LocalStorage.IsSyncPath(path)){report.Skip(path,"dossier synchronisé");return;} FileAttributes attributes=File.GetAttributes(path); if(IsExcluded(attributes,wholeVolume)){report.Skip(path,wholeVolume?"lien ou fichier hors ligne":"masqué, système, lien ou fichier hors ligne");return;} if((attributes&FileAttributes.Directory)==0){files.Add(new JobFile{Input=path,Relative=relative,Length=new FileInfo(path).Length,WholeVolume=wholeVolume});return;} string[] children=Directory.GetFileSystemEntries(path); if(children.Length==0)files.Add(new JobFile{Input=path,Relative=relative,Directory=true,WholeVolume=wholeVolume}); foreach(string child in children) Scan(child,Path.Combine(relative,Path.GetFileName(child)),files,report,wholeVolume); } catch(IOException ex){report.Skip(path,ex.Message,true);} catch(UnauthorizedAccessException ex){report.Skip(path,ex.Message,true);} }
 internal static List<JobFile> CollectSources(string[] sources,Report report,Action<string> validate = null) {
  var files=new List<JobFile>();
  // Seeding with the marker name keeps any source's top-level folder from taking that name.
  var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase){ProfileMarker};
  foreach(string source in sources) {
   try { LocalStorage.ValidateSource(source); } catch(IOException ex) { report.Skip(source,ex.Message,true); continue; } catch(UnauthorizedAccessException ex) { report.Skip(source,ex.Message,true); continue; }
   // An exception thrown by validate is not caught here and ends the whole collection.
   if(validate!=null) validate(source);
   string root=Path.GetPathRoot(source);
   bool wholeVolume=source.TrimEnd('\\').Equals(root.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase);
   // A drive root such as "C:\" becomes "Disque C"; other sources use their last path segment.
   string name=wholeVolume?"Disque "+root.TrimEnd('\\',':').Replace('\\','-'):Path.GetFileName(source.TrimEnd('\\'));
   string unique=name;
   // Repeated names get a counter: a second "Docs" becomes "Docs (2)", a third "Docs (3)".
   for(int n=2;!names.Add(unique);n++) unique=name+" ("+n+")";
   Scan(source,unique,files,report,wholeVolume);
  }
  return files;
 }
 internal static bool SourceExcluded(string path) { return (File.GetAttributes(path)&Excluded)!=0; }
 /// <summary>
 /// Paths are upper-cased, joined with NUL and hashed, so case does not change the ID but source
 /// order does.
 /// </summary>
 internal static string ProfileId(string[] sources) { using(var sha=SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\0",sources.Select(path=>path.ToUpperInvariant()))))); }
 /// <summary>
 /// Returns the newest dated backup folder whose marker holds this source list's ID. A folder
 /// without a marker counts only if a base-less snapshot record for the same volume and sources
 /// names it. A folder whose marker differs is passed over, and so is any candidate that fails to
 /// read; null when none match.
 /// </summary>
 public static string FindUpdateFolder(string disk,string volume,string[] sources,IEnumerable<SnapshotRecord> records) {
  string profile=ProfileId(sources); var owned=new HashSet<string>(records.Where(record=>record.Base==null&&record.Volume==volume&&record.Sources!=null&&record.Sources.SequenceEqual(sources,StringComparer.OrdinalIgnoreCase)).Select(record=>Path.GetFileName(record.Path)),StringComparer.OrdinalIgnoreCase);
  // Newest first: the date after either prefix sorts correctly as plain ordinal text, so the first
  // match is the latest backup.
  foreach(string candidate in Directory.EnumerateDirectories(disk,Prefix+"*").Concat(Directory.EnumerateDirectories(disk,LegacyPrefix+"*")).OrderByDescending(path=>Path.GetFileName(path).Substring(Path.GetFileName(path).StartsWith(Prefix,StringComparison.OrdinalIgnoreCase)?Prefix.Length:LegacyPrefix.Length),StringComparer.Ordinal)) {
   string leaf=Path.GetFileName(candidate);
   string prefix=leaf.StartsWith(Prefix,StringComparison.OrdinalIgnoreCase)?Prefix:LegacyPrefix;
   // Names whose suffix is not exactly DateFormat are ignored.
   if(!leaf.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)||!DateTime.TryParseExact(leaf.Substring(prefix.Length),DateFormat,CultureInfo.InvariantCulture,DateTimeStyles.None,out DateTime _))continue;
   // A marker over 100 bytes is not read and the folder is passed over.
   try { CheckPath(candidate);string marker=Path.Combine(candidate,ProfileMarker);CheckPath(marker);if(File.Exists(marker)){if(new FileInfo(marker).Length<=100&&File.ReadAllText(marker)==profile)return candidate;continue;} if(owned.Contains(leaf))return candidate; } catch(IOException){continue;} catch(UnauthorizedAccessException){continue;}
  }
  return null;
 }
 /// <summary>
 /// True only when the target has the same UTC write time, length and SHA-256; input is rewound to
 /// 0 afterwards so the copy then starts at the beginning.
 /// </summary>
 static bool Unchanged(Stream input,DateTime modified,string target) {
  if(!File.Exists(target) || File.GetLastWriteTimeUtc(target)!=modified)return false;
  using(var output=new FileStream(target,FileMode.Open,FileAccess.Read,FileShare.Read))
  using(var sha=SHA256.Create()) {
   if(output.Length!=input.Length)return false;
   try { return sha.ComputeHash(input).SequenceEqual(sha.ComputeHash(output)); } finally { input.Position=0; }
  }
 }
 internal delegate Stream LockedReader(string path,out DateTime modified);
 /// <summary>
 /// When set, replaces the shadow reader Run uses for locked files.
 /// </summary>
 internal LockedReader ReadLockedFile;
 static Stream OpenForCopy(string path,LockedReader shadow,out DateTime modified,out bool fromSnapshot) {
  // Codes 32 and 33 are sharing and lock violations; attempts 0 and 1 wait 120 ms, attempt 2 reads
  // through the shadow reader. Other IO errors are rethrown, and a shadow failure is wrapped with
  // the first error as inner.
  for(int attempt=0;;attempt++){try{fromSnapshot=false;modified=File.GetLastWriteTimeUtc(path);return new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);}catch(IOException ex){int code=ex.HResult&0xffff;if(code!=32&&code!=33)throw;if(attempt<2){Thread.Sleep(120);continue;}try{fromSnapshot=true;return shadow(path,out modified);}catch(IOException copyEx){throw new IOException("Fichier verrouillé · "+copyEx.Message,ex);}}}
 }
 public Report Run(string disk,string[] sources,string updateFolder=null) {
  var report=CurrentReport=new Report{SourcePaths=sources.ToArray()};LocalStorage.ValidateSource(disk);DateTime now=DateTime.Now;
  string current=updateFolder;
  // Adds 1 ms until the name is free, so two runs in the same millisecond get distinct folders.
  if(current==null)do { current=Path.Combine(disk,Prefix+now.ToString(DateFormat,CultureInfo.InvariantCulture));now=now.AddMilliseconds(1); } while(File.Exists(current)||Directory.Exists(current));
  else{CheckPath(current);if(!Under(current,disk)||!Directory.Exists(current))throw new IOException("Le dossier de sauvegarde à mettre à jour est indisponible.");}
  // Rejects a source that equals, contains or lies inside the destination, so a backup never
  // copies itself.
  Progress("Analyse des sources…",0);var files=CollectSources(sources,report,source=>{if(Under(current,source)||Under(source,current)||string.Equals(source.TrimEnd('\\'),current.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new IOException("Choisissez une destination située hors des sources.");});if(files.Count==0)throw new IOException("Aucun élément copiable trouvé dans les sources sélectionnées.");
  if(!Space(current,0))throw new OperationCanceledException();
  if(updateFolder==null){Directory.CreateDirectory(current);Snapshot(current);}
  // Each entry weighs at least 1, so empty files and folders still move progress and total is
  // never zero; the 1 MiB buffer is reused for every file.
  report.Destination=current;report.Baseline=updateFolder;int lastStorageError=-1;double total=files.Sum(f=>Math.Max(1L,f.Length)),done=0; byte[] buffer=new byte[1024*1024];
  using(var shadow=new ShadowReads()){
  // Progress stays at 99 or below until the final 100.
  for(int i=0;i<files.Count;i++) { var file=files[i]; string output=Path.Combine(current,file.Relative);string temp=null;bool tempWasWritten=false,retrying=false;string name=Path.GetFileName(file.Input);Progress(name,(int)Math.Min(99,done*100/total));
   // A file under 4 MiB with UseWriteCache is flushed without forcing to disk and replaced with
   // flag 0x1; larger ones are flushed to disk and add write-through (0x9). The temporary file
   // sits beside the target so the rename stays on one volume. On disk-full codes 39 or 112 the
   // temporary file is removed, Space is asked for the file's length or one byte past current free
   // space, and the same index runs once more; a second failure there ends the run. Other
   // write-side errors end the run, while read-side ones only skip the entry.
   try { CheckPath(file.Input);CheckPath(output);if(IsExcluded(File.GetAttributes(file.Input),file.WholeVolume)){report.Skip(file.Input,"Les attributs du fichier empêchent sa copie.");continue;} if(file.Directory){Directory.CreateDirectory(output);continue;} using(var input=OpenForCopy(file.Input,ReadLockedFile??(new LockedReader(shadow.Open)),out DateTime sourceTime,out bool fromSnapshot)){ if(updateFolder!=null&&Unchanged(input,sourceTime,output)){report.Unchanged++;continue;} tempWasWritten=true;bool cached=UseWriteCache&&input.Length<4*1024*1024;if(!Space(current,input.Length))throw new OperationCanceledException();Directory.CreateDirectory(Path.GetDirectoryName(output));temp=Path.Combine(Path.GetDirectoryName(output),".sillage-"+Guid.NewGuid().ToString("N")+".tmp");using(var dest=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){long copied=0;int n;while((n=input.Read(buffer,0,buffer.Length))>0){dest.Write(buffer,0,n);copied+=n;Progress(name,(int)Math.Min(99,(done+Math.Min(file.Length,copied))*100/total));} dest.Flush(!cached);}File.SetLastWriteTimeUtc(temp,sourceTime);if(updateFolder==null||!File.Exists(output))File.Move(temp,output);else if(!MoveFileEx(temp,output,cached?0x1u:0x9u)){int error=Marshal.GetLastWin32Error();throw new IOException(new Win32Exception(error).Message,unchecked((int)0x80070000)|error);}report.Copied++;if(fromSnapshot)report.CopiedFromSnapshot++;} } catch(OperationCanceledException){report.Skip(file.Input,"Copie interrompue faute d’espace disponible.",true);throw;}catch(IOException ex){int code=ex.HResult&0xffff;if(tempWasWritten&&(code==39||code==112)){if(temp!=null&&File.Exists(temp))File.Delete(temp);string volumePath=Path.GetDirectoryName(current);if(lastStorageError==i){report.Skip(file.Input,ex.Message,true);throw new IOException("Le disque a refusé l’écriture faute d’espace.",ex);}long need=Math.Max(new FileInfo(file.Input).Length,FreeSpace(volumePath)+1L);if(!Space(current,need)){report.Skip(file.Input,"Copie interrompue faute d’espace disponible.",true);throw new OperationCanceledException();}lastStorageError=i;retrying=true;i--;} else { if(tempWasWritten&&code!=32&&code!=33){report.Skip(file.Input,ex.Message,true);throw new IOException("Écriture interrompue sur "+output+". "+ex.Message,ex);}report.Skip(file.Input,ex.Message,true);} } catch(UnauthorizedAccessException ex){report.Skip(file.Input,ex.Message,true);}
   finally{if(temp!=null&&File.Exists(temp))File.Delete(temp);if(!retrying)done+=Math.Max(1L,file.Length);}
  }
  }
  // Space is consulted again after the loop and can still cancel the run.
  if(!Space(current,0))throw new OperationCanceledException();
  // The marker is hidden and system, so a later scan with default exclusions skips it.
  if(updateFolder==null&&!report.Notes.Any(note=>note.Error)){ string profileMarker=Path.Combine(current,ProfileMarker);File.WriteAllText(profileMarker,ProfileId(sources));File.SetAttributes(profileMarker,FileAttributes.Hidden|FileAttributes.System); }
  ApplyFolderIcon(current);Progress("Copie terminée",100);return report;
 }
 /// <summary>
 /// Does nothing without icon bytes or when either target name exists. Writes the icon, then a
 /// UTF-16 desktop.ini pointing to it, then marks the folder read-only; IO and access errors are
 /// swallowed, which can leave the icon without desktop.ini.
 /// </summary>
 void ApplyFolderIcon(string folder) {
  if(FolderIcon==null)
   return;
  string desktop=Path.Combine(folder,"desktop.ini");
  string icon=Path.Combine(folder,".sillage.ico");
  if(File.Exists(desktop)||Directory.Exists(desktop)||File.Exists(icon)||Directory.Exists(icon))
   return;
  try {
   // CreateNew fails rather than overwrite a file created since the check above.
   using(var output=new FileStream(icon,FileMode.CreateNew))
    output.Write(FolderIcon,0,FolderIcon.Length);
   File.SetAttributes(icon,FileAttributes.Hidden|FileAttributes.System);
   using(var output=new FileStream(desktop,FileMode.CreateNew))
   using(var writer=new StreamWriter(output,Encoding.Unicode)){
    writer.Write("[.ShellClassInfo]\r\n");
    writer.Write("IconResource=.sillage.ico,0\r\n");
   }
   File.SetAttributes(desktop,FileAttributes.Hidden|FileAttributes.System);
   // Windows honours the icon only when the containing folder is read-only.
   File.SetAttributes(folder,File.GetAttributes(folder)|FileAttributes.ReadOnly);
  } catch(IOException) {
  } catch(UnauthorizedAccessException) {
  }
 }
}

#endregion
}
