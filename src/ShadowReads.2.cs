using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>Lecture strictement en lecture seule des fichiers réservés par Windows via un cliché instantané éphémère.</summary>
sealed class ShadowReads : IDisposable {
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int AddVolume(IntPtr self, [MarshalAs(UnmanagedType.LPWStr)] string volume, Guid provider, out Guid id);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int BackupState(IntPtr self, [MarshalAs(UnmanagedType.I1)] bool components, [MarshalAs(UnmanagedType.I1)] bool boot, int type, [MarshalAs(UnmanagedType.I1)] bool partial);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetProperties(IntPtr self, Guid id, out Properties props);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GuidOut(IntPtr self, out Guid value);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int NoArgs(IntPtr self);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int NumberCall(IntPtr self, int value);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int PointerOut(IntPtr self, out IntPtr value);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int QueryStatus(IntPtr self, out int status, IntPtr reserved);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int TextCall(IntPtr self, [MarshalAs(UnmanagedType.BStr)] string value);
  [DllImport("vssapi.dll", EntryPoint="CreateVssBackupComponentsInternal")] static extern int CreateRequester(out IntPtr requester);
  [DllImport("vssapi.dll", EntryPoint="VssFreeSnapshotPropertiesInternal")] static extern void FreeProperties(ref Properties props);
  [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true, EntryPoint="CreateFile")] static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
  [DllImport("kernel32.dll", SetLastError=true, EntryPoint="GetFileTime")] static extern bool GetFileTime(SafeFileHandle file, IntPtr created, IntPtr accessed, out long written);
  [DllImport("ole32.dll", EntryPoint="CoInitializeEx")] static extern int CoInitializeEx(IntPtr reserved, uint mode);
  [DllImport("ole32.dll", EntryPoint="CoUninitialize")] static extern void CoUninitialize();

  // Slots de vtbl 0 QueryInterface, 1 AddRef, 2 Release, 3 Cancel, 4 Wait, 5 QueryStatus.
  enum AsyncSlot { Cancel=3, Wait=4, Status=5 }
  enum BackupSlot { Initialize=5, SetState=6, SetContext=35, StartSet=36, AddVolume=37, Make=38, Properties=42 }

  /// <summary>
  /// Field order and sizes must match the native snapshot-properties structure. The string fields
  /// stay as IntPtr and are read manually.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  struct Properties {
    public Guid Id, Set;
    public int Count;
    public IntPtr Device, Volume, OriginHost, ServiceHost, ExposedName, ExposedPath;
    public Guid Provider;
    public int Attributes;
    public long Created;
    public int State;
  }
  sealed class Snapshot { public IntPtr Requester; public string Device; public string Error; }
  readonly Dictionary<string, Snapshot> snapshots = new Dictionary<string, Snapshot>(StringComparer.OrdinalIgnoreCase);
  bool comReady, ownsCom;

  /// <summary>
  /// Reads the function pointer at the given vtbl slot of a COM object and wraps it as a delegate
  /// of type T. The slot numbers must match the interface layout exactly.
  /// </summary>
  static T Method<T>(IntPtr instance, int position) where T : class {
    IntPtr vtbl = Marshal.ReadIntPtr(instance);
    IntPtr fn = Marshal.ReadIntPtr(vtbl, position * IntPtr.Size);
    return (T)(object)Marshal.GetDelegateForFunctionPointer(fn, typeof(T));
  }
  static void Check(int status, string stage) {
    if (status < 0) {
      // This one failure code gets extra text about insufficient VSS storage. Every negative
      // status throws.
      string extra = status == unchecked((int)0x8004231F) ? " · espace de stockage VSS insuffisant" : "";
      throw new IOException("Cliché instantané Windows · " + stage + extra + " (0x" + status.ToString("X8") + ").");
    }
  }
  static void WaitFor(IntPtr operation) {
    if (operation == IntPtr.Zero) throw new IOException("Windows n’a pas fourni d’opération de cliché.");
    try {
      // Waits at most 90000 ms, which is 90 s.
      Check(Method<NumberCall>(operation, (int)AsyncSlot.Wait)(operation, 90000), "attente de la création");
      int status;
      Check(Method<QueryStatus>(operation, (int)AsyncSlot.Status)(operation, out status, IntPtr.Zero), "lecture du résultat");
      Check(status, "création du cliché");
      // A success code is still rejected unless it is zero or this one expected value. In that
      // case the operation is cancelled before throwing.
      if (status != 0x4230A && status != 0) {
        Method<NoArgs>(operation, (int)AsyncSlot.Cancel)(operation);
        throw new IOException("Le cliché instantané a été annulé ou a dépassé le délai.");
      }
    } finally { Marshal.Release(operation); }
  }
  static void CreateSnapshot(string root, Snapshot snapshot) {
    IntPtr requester; Check(CreateRequester(out requester), "ouverture du service VSS");
    if (requester == IntPtr.Zero) throw new IOException("Windows n’a pas fourni de service de cliché instantané.");
    // The requester is stored before any further call, so Release can free it if a later step
    // throws.
    snapshot.Requester = requester;
    Check(Method<TextCall>(requester, (int)BackupSlot.Initialize)(requester, null), "initialisation de la sauvegarde");
    Check(Method<NumberCall>(requester, (int)BackupSlot.SetContext)(requester, 0x00000010), "configuration du cliché temporaire");
    Check(Method<BackupState>(requester, (int)BackupSlot.SetState)(requester, false, false, 5, false), "configuration de la sauvegarde");
    Guid setId; Check(Method<GuidOut>(requester, (int)BackupSlot.StartSet)(requester, out setId), "ouverture du jeu de clichés");
    Guid volumeId; Check(Method<AddVolume>(requester, (int)BackupSlot.AddVolume)(requester, root, Guid.Empty, out volumeId), "ajout du volume " + root);
    IntPtr operation; Check(Method<PointerOut>(requester, (int)BackupSlot.Make)(requester, out operation), "lancement de la création");
    WaitFor(operation);
    // The snapshot is looked up by the volume id that AddVolume returned.
    Properties props; Check(Method<GetProperties>(requester, (int)BackupSlot.Properties)(requester, volumeId, out props), "lecture du chemin du cliché");
    try {
      string device = Marshal.PtrToStringUni(props.Device);
      int number;
      // The device name must start with the shadow-copy prefix and be followed by digits only.
      // Anything else is rejected before it is used to build paths.
      if (device == null || !device.StartsWith(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy", StringComparison.OrdinalIgnoreCase) || !int.TryParse(device.Substring(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy".Length), out number))
        throw new IOException("Chemin de cliché instantané non reconnu.");
      snapshot.Device = device;
    } finally { FreeProperties(ref props); }
  }
  internal string SnapshotPath(string path) {
    string root = Path.GetPathRoot(path);
    Snapshot snapshot;
    // Each volume root gets one snapshot, created on first use. The dictionary ignores case, so
    // "c:\" and "C:\" share an entry.
    if (!snapshots.TryGetValue(root, out snapshot)) {
      // The entry is added before creation is tried. A failure is then remembered, and every later
      // path on that volume throws the same message without trying again.
      snapshot = new Snapshot(); snapshots.Add(root, snapshot);
      try {
        if (!comReady) {
          int status = CoInitializeEx(IntPtr.Zero, 0); // COINIT_MULTITHREADED
          // The status code named in the trailing comment is tolerated, so COM that is already
          // initialized in another mode does not stop the snapshot.
          if (status != unchecked((int)0x80010106)) Check(status, "initialisation de COM"); // RPC_E_CHANGED_MODE
          // COM is uninitialized on Dispose only when this call succeeded. On the tolerated status
          // it is left alone.
          ownsCom = status >= 0;
          comReady = true;
        }
        CreateSnapshot(root, snapshot);
      } catch (Exception error) { Release(snapshot); snapshot.Error = error.Message; }
    }
    if (snapshot.Error != null) throw new IOException(snapshot.Error);
    // The path below the volume root is appended to the shadow device. For example, with the
    // device ending in ShadowCopy3, "C:\a\b.txt" has root "C:\" and becomes that device +
    // "\a\b.txt".
    return snapshot.Device + "\\" + path.Substring(root.Length);
  }
  public Stream Open(string path, out DateTime modified) {
    const uint GENERIC_READ = 0x80000000, FILE_SHARE_ALL = 7, OPEN_EXISTING = 3;
    // Every sharing mode is requested, so other readers of the snapshot are not blocked. The file
    // is opened only for reading.
    SafeFileHandle handle = CreateFile(SnapshotPath(path), GENERIC_READ, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
    try {
      if (handle.IsInvalid) throw new IOException("Le fichier est inaccessible dans le cliché instantané.", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
      long written;
      if (!GetFileTime(handle, IntPtr.Zero, IntPtr.Zero, out written)) throw new IOException("Impossible de lire la date du fichier dans le cliché.");
      // GetFileTime yields the last-write time as a FILETIME, which is read here as UTC.
      modified = DateTime.FromFileTimeUtc(written);
      return new FileStream(handle, FileAccess.Read);
    } catch { handle.Dispose(); throw; }
  }
  static void Release(Snapshot snapshot) { if (snapshot.Requester != IntPtr.Zero) { Marshal.Release(snapshot.Requester); snapshot.Requester = IntPtr.Zero; } }
  public void Dispose() {
    // Releases every requester that is still held, then forgets all cached roots and errors.
    foreach (Snapshot snapshot in snapshots.Values) Release(snapshot);
    snapshots.Clear();
    if (ownsCom) { CoUninitialize(); ownsCom = false; }
    // comReady is reset so that a later SnapshotPath call initializes COM again.
    comReady = false;
  }
}
