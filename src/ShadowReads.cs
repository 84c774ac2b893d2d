/*
 * Creates one Windows shadow copy per volume root on first use and opens files read-only from
 * inside it. VSS COM objects are driven by reading function pointers straight from their vtables.
 * SnapshotPath caches each snapshot, or the message of its failure, under the root, initialising
 * COM once before the first creation, and maps a live path onto the shadow device. Open returns a
 * stream and the file's UTC write time. Dispose releases every requester, clears the cache and
 * balances COM initialisation only if this instance began it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>Reads a volume through Windows' native shadow-copy service.</summary>
internal sealed class ShadowReads : IDisposable
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int NumberCall(IntPtr self, int value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TextCall(IntPtr self, [MarshalAs(UnmanagedType.BStr)] string value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int BackupState(IntPtr self, [MarshalAs(UnmanagedType.I1)] bool components, [MarshalAs(UnmanagedType.I1)] bool boot, int type, [MarshalAs(UnmanagedType.I1)] bool partial);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int NoArgs(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GuidOut(IntPtr self, out Guid value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int AddVolume(IntPtr self, [MarshalAs(UnmanagedType.LPWStr)] string volume, Guid provider, out Guid id);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PointerOut(IntPtr self, out IntPtr value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int QueryStatus(IntPtr self, out int status, IntPtr reserved);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetProperties(IntPtr self, Guid id, out Properties props);
    /// <summary>
    /// The values are vtable slot indices of the backup-components interface and of the
    /// async-operation interface below, counted from the first function pointer.
    /// </summary>
    private enum BackupSlot { Initialize = 5, SetState = 6, SetContext = 35, StartSet = 36, AddVolume = 37, Make = 38, Properties = 42 }
    private enum AsyncSlot { Cancel = 3, Wait = 4, Status = 5 }
    /// <summary>
    /// Field order mirrors the native snapshot properties structure, so the string pointers must be
    /// freed with FreeProperties, not by managed code.
    /// </summary>
    private struct Properties
    {
        public Guid Id, Set;
        public int Count;
        public IntPtr Device, Volume, OriginHost, ServiceHost, ExposedName, ExposedPath;
        public Guid Provider;
        public int Attributes;
        public long Created;
        public int State;
    }

    [DllImport("vssapi.dll", EntryPoint = "CreateVssBackupComponentsInternal")]
    private static extern int CreateRequester(out IntPtr requester);
    [DllImport("vssapi.dll", EntryPoint = "VssFreeSnapshotPropertiesInternal")]
    private static extern void FreeProperties(ref Properties props);
    /// <summary>
    /// The first pointer of a COM object is its vtable, and the slot lies at position times the
    /// pointer size. For example, slot 5 on 64-bit sits at byte offset 40.
    /// </summary>
    private static T Method<T>(IntPtr instance, int position) where T : class
    {
        IntPtr table = Marshal.ReadIntPtr(instance);
        IntPtr slot = Marshal.ReadIntPtr(table, position * IntPtr.Size);
        return (T)(object)Marshal.GetDelegateForFunctionPointer(slot, typeof(T));
    }
    private static void Check(int status, string stage)
    {
        // Only negative HRESULTs are failures, so positive success codes pass through. The
        // insufficient-storage code adds a hint to the message.
        if (status < 0)
        {
            string space = status == unchecked((int)0x8004231F) ? " · espace de stockage VSS insuffisant" : "";
            throw new IOException("Cliché instantané Windows · " + stage + space + " (0x" + status.ToString("X8") + ").");
        }
    }
    private static void WaitFor(IntPtr operation)
    {
        if (operation == IntPtr.Zero) throw new IOException("Windows n’a pas fourni d’opération de cliché.");
        try
        {
            // Wait is bounded at 90000 milliseconds. The async object is released in the finally
            // block whether the wait succeeds or throws.
            Check(Method<NumberCall>(operation, (int)AsyncSlot.Wait).Invoke(operation, 90000), "attente de la création");
            int status;
            Check(Method<QueryStatus>(operation, (int)AsyncSlot.Status).Invoke(operation, out status, IntPtr.Zero), "lecture du résultat");
            Check(status, "création du cliché");
            // A status that is neither zero nor 271114 counts as unfinished, so the operation is
            // cancelled before the error is raised.
            if (status != 271114 && status != 0)
            {
                Method<NoArgs>(operation, (int)AsyncSlot.Cancel).Invoke(operation);
                throw new IOException("Le cliché instantané a été annulé ou a dépassé le délai.");
            }
        }
        finally { Marshal.Release(operation); }
    }
    private static void CreateSnapshot(string root, Snapshot snapshot)
    {
        IntPtr requester;
        Check(CreateRequester(out requester), "ouverture du service VSS");
        if (requester == IntPtr.Zero) throw new IOException("Windows n’a pas fourni de service de cliché instantané.");
        // The requester is stored before any further call, so the caller's catch can release it
        // when a later step throws.
        snapshot.Requester = requester;
        Check(Method<TextCall>(requester, (int)BackupSlot.Initialize).Invoke(requester, null), "initialisation de la sauvegarde");
        Check(Method<NumberCall>(requester, (int)BackupSlot.SetContext).Invoke(requester, 16), "configuration du cliché temporaire");
        Check(Method<BackupState>(requester, (int)BackupSlot.SetState).Invoke(requester, false, false, 5, false), "configuration de la sauvegarde");
        Guid setId;
        Check(Method<GuidOut>(requester, (int)BackupSlot.StartSet).Invoke(requester, out setId), "ouverture du jeu de clichés");
        Guid snapshotId;
        Check(Method<AddVolume>(requester, (int)BackupSlot.AddVolume).Invoke(requester, root, Guid.Empty, out snapshotId), "ajout du volume " + root);
        IntPtr makeRequest;
        Check(Method<PointerOut>(requester, (int)BackupSlot.Make).Invoke(requester, out makeRequest), "lancement de la création");
        WaitFor(makeRequest);
        Properties props;
        Check(Method<GetProperties>(requester, (int)BackupSlot.Properties).Invoke(requester, snapshotId, out props), "lecture du chemin du cliché");
        try
        {
            string device = Marshal.PtrToStringUni(props.Device);
            // The device must be the shadow-copy global root followed by a number, for example the
            // prefix plus "3". Anything else is rejected before it is used as a path base.
            const string globalPrefix = @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy";
            int number;
            if (device == null || !device.StartsWith(globalPrefix, StringComparison.OrdinalIgnoreCase) || !int.TryParse(device.Substring(globalPrefix.Length), out number))
                throw new IOException("Chemin de cliché instantané non reconnu.");
            snapshot.Device = device;
        }
        finally { FreeProperties(ref props); }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileTime(SafeFileHandle file, IntPtr created, IntPtr accessed, out long written);
    [DllImport("ole32.dll")]
    private static extern int CoInitializeEx(IntPtr reserved, uint mode);
    [DllImport("ole32.dll")]
    private static extern void CoUninitialize();
    /// <summary>
    /// Keys are volume roots compared without case, so "c:\" and "C:\" share one snapshot.
    /// </summary>
    private readonly Dictionary<string, Snapshot> snapshots = new Dictionary<string, Snapshot>(StringComparer.OrdinalIgnoreCase);
    private bool comReady, ownsCom;

    private sealed class Snapshot
    {
        public IntPtr Requester;
        public string Device, Error;
    }
    internal string SnapshotPath(string path)
    {
        string root = Path.GetPathRoot(path);
        Snapshot snapshot;
        // The entry is added before creation is attempted, so a failure is recorded once. Later
        // calls for the same root rethrow the stored message without retrying.
        if (!snapshots.TryGetValue(root, out snapshot))
        {
            snapshot = new Snapshot();
            snapshots.Add(root, snapshot);
            try
            {
                if (!comReady)
                {
                    // Mode 0 requests the multithreaded apartment. RPC_E_CHANGED_MODE means COM is
                    // already initialised differently on this thread; it is tolerated, but then
                    // this instance does not own the initialisation.
                    int result = CoInitializeEx(IntPtr.Zero, 0);
                    if (result != unchecked((int)0x80010106)) Check(result, "initialisation de COM");
                    ownsCom = result >= 0;
                    comReady = true;
                }
                CreateSnapshot(root, snapshot);
            }
            catch (Exception ex) { Release(snapshot); snapshot.Error = ex.Message; }
        }
        if (snapshot.Error != null) throw new IOException(snapshot.Error);
        // For "C:\Data\a.txt" the root is "C:\", and the result is the device, a backslash, then
        // "Data\a.txt".
        return snapshot.Device + "\\" + path.Substring(root.Length);
    }
    public Stream Open(string path, out DateTime modified)
    {
        // The file opens for reading only, as an existing file with full sharing. The returned
        // FileStream owns the handle, and the catch disposes it on any failure.
        SafeFileHandle file = CreateFile(SnapshotPath(path), 0x80000000, 7, IntPtr.Zero, 3, 0, IntPtr.Zero);
        try
        {
            if (file.IsInvalid) throw new IOException("Le fichier est inaccessible dans le cliché instantané.", new Win32Exception(Marshal.GetLastWin32Error()));
            long written;
            if (!GetFileTime(file, IntPtr.Zero, IntPtr.Zero, out written)) throw new IOException("Impossible de lire la date du fichier dans le cliché.");
            modified = DateTime.FromFileTimeUtc(written);
            return new FileStream(file, FileAccess.Read);
        }
        catch { file.Dispose(); throw; }
    }
    /// <summary>
    /// Zeroing the pointer after the release lets both the failure path and Dispose call this
    /// without releasing twice.
    /// </summary>
    private static void Release(Snapshot snapshot)
    {
        if (snapshot.Requester == IntPtr.Zero) return;
        Marshal.Release(snapshot.Requester);
        snapshot.Requester = IntPtr.Zero;
    }
    public void Dispose()
    {
        foreach (Snapshot snapshot in snapshots.Values) Release(snapshot);
        snapshots.Clear();
        // CoUninitialize runs only when this instance's CoInitializeEx succeeded. After Dispose, a
        // later SnapshotPath starts over with fresh snapshots and COM setup.
        if (ownsCom) { CoUninitialize(); ownsCom = false; }
        comReady = false;
    }
}
