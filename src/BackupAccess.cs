/*
 * Enables the backup privilege on the process token for as long as an instance lives, and reads
 * files and directories through handles opened with backup semantics. The constructor turns the
 * privilege on and records its earlier state, and Dispose puts that state back. CopyData copies
 * one file into a new target and gives the target the source's last-write time. ReadDirectory
 * walks the raw directory records that Windows returns and yields each name with its attributes,
 * size and write time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>Reads directories and attributes through Windows' native backup semantics.</summary>
internal sealed class BackupAccess : IDisposable
{
    /// <summary>
    /// Pack 4 puts the 64-bit privilege id at offset 4, so the struct matches the native
    /// single-entry TOKEN_PRIVILEGES layout of 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivilege { public uint Count; public long Id; public uint Attributes; }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out SafeFileHandle token);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string system, string name, out long id);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(SafeFileHandle token, bool disable, ref TokenPrivilege state, int size, out TokenPrivilege previous, out int returned);
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle Open(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int info, IntPtr data, uint length);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileTime(SafeFileHandle file, IntPtr created, IntPtr accessed, out long written);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileTime(SafeFileHandle file, IntPtr created, IntPtr accessed, ref long written);
    private SafeFileHandle token;
    private TokenPrivilege previous;
    internal bool Enabled { get; private set; }
    internal BackupAccess()
    {
        // The access mask asks for query and adjust rights, which AdjustTokenPrivileges needs. On
        // any failure the constructor simply leaves Enabled false.
        if (!OpenProcessToken(GetCurrentProcess(), 0x28, out token)) return;
        long id;
        if (!LookupPrivilegeValue(null, "SeBackupPrivilege", out id)) return;
        TokenPrivilege desired = new TokenPrivilege { Count = 1, Id = id, Attributes = 0x2 };
        int size;
        // AdjustTokenPrivileges reports success even when the token lacks the privilege and sets
        // ERROR_NOT_ALL_ASSIGNED, so a zero last error is also required before Enabled is set.
        Enabled = AdjustTokenPrivileges(token, false, ref desired, Marshal.SizeOf(typeof(TokenPrivilege)), out previous, out size) && Marshal.GetLastWin32Error() == 0;
    }
    /// <summary>
    /// Share mode 7 allows other readers, writers and deleters. An invalid handle is disposed, and
    /// its Win32 error becomes the exception.
    /// </summary>
    private static SafeFileHandle OpenHandle(string native, uint access, uint creation, uint flags)
    {
        SafeFileHandle handle = Open(native, access, 7, IntPtr.Zero, creation, flags, IntPtr.Zero);
        if (!handle.IsInvalid) return handle;
        int error = Marshal.GetLastWin32Error();
        handle.Dispose();
        throw new Win32Exception(error);
    }
    internal static void CopyData(string input, string output, Action check)
    {
        // The source opens existing with backup semantics and does not follow reparse points. The
        // target uses CREATE_NEW, so the copy fails if the output already exists. The process-wide
        // privilege matters only while a BackupAccess instance holds it enabled.
        using (SafeFileHandle source = OpenHandle(input, 0x80000000, 3, 0x02200000))
        using (SafeFileHandle target = OpenHandle(output, 0x40000000, 1, 0x00200000))
        {
            long written;
            // The write time is read before copying so it can be stamped onto the target
            // afterwards.
            if (!GetFileTime(source, IntPtr.Zero, IntPtr.Zero, out written)) throw new Win32Exception();
            using (FileStream sourceStream = new FileStream(source, FileAccess.Read))
            using (FileStream targetStream = new FileStream(target, FileAccess.Write))
            {
                byte[] buffer = new byte[1048576];
                int count;
                while ((count = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The callback runs before each 1 MiB chunk is written and can abort the copy
                    // by throwing.
                    if (check != null) check();
                    targetStream.Write(buffer, 0, count);
                }
                // Flushing to disk first means no buffered write lands after SetFileTime and
                // overwrites the restored time.
                targetStream.Flush(true);
                if (!SetFileTime(target, IntPtr.Zero, IntPtr.Zero, ref written)) throw new Win32Exception();
            }
        }
    }

    public void Dispose()
    {
        if (token == null) return;
        // The returned previous state lists only privileges this call changed. If the privilege
        // was already on, Count is zero and nothing is restored.
        if (Enabled && previous.Count != 0)
        {
            TokenPrivilege unused;
            int returned;
            AdjustTokenPrivileges(token, false, ref previous, Marshal.SizeOf(typeof(TokenPrivilege)), out unused, out returned);
        }
        token.Dispose();
    }
    internal struct Entry { internal string Name; internal uint Attributes; internal long Length, Written; }
    /// <summary>
    /// This is an iterator, so the directory handle and the 64 KiB buffer stay open until
    /// enumeration finishes or the enumerator is disposed. Each call fills the buffer with
    /// FILE_FULL_DIR_INFO records chained by their next-entry offset.
    /// </summary>
    internal IEnumerable<Entry> ReadDirectory(string native)
    {
        const int bufferSize = 65536, fullDirectoryInfo = 14, noMoreFiles = 18;
        using (SafeFileHandle directory = OpenHandle(native, 0x00000081, 3, 0x02200000))
        {
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                while (GetFileInformationByHandleEx(directory, fullDirectoryInfo, buffer, (uint)bufferSize))
                {
                    for (int position = 0; ; )
                    {
                        // 68 is the offset of the name within a record, so a record header must
                        // fit before the end of the buffer.
                        if (position > bufferSize - 68) throw new IOException("Énumération de sauvegarde invalide.");
                        IntPtr item = IntPtr.Add(buffer, position);
                        // Offset 60 holds the name length in bytes, 56 the attributes, 40 the
                        // end-of-file size and 24 the last-write FILETIME.
                        int next = Marshal.ReadInt32(item), nameLength = Marshal.ReadInt32(item, 60);
                        // This is the room left for the name. For example, a record at position 0
                        // with next 104 allows at most 36 bytes, which is 18 UTF-16 characters.
                        int maximum = (next == 0 ? bufferSize - position : next) - 68;
                        if (nameLength <= 0 || (nameLength & 1) != 0 || nameLength > maximum || (next != 0 && (next < 68 || next > bufferSize - position))) throw new IOException("Nom de fichier illisible pendant l’énumération de sauvegarde.");
                        yield return new Entry {
                            Name = Marshal.PtrToStringUni(IntPtr.Add(item, 68), nameLength / 2),
                            Attributes = unchecked((uint)Marshal.ReadInt32(item, 56)),
                            Length = Marshal.ReadInt64(item, 40),
                            Written = Marshal.ReadInt64(item, 24)
                        };
                        if (next == 0) break;
                        position += next;
                    }
                }
                // The call returning false with ERROR_NO_MORE_FILES is the normal end. Any other
                // error is raised.
                int error = Marshal.GetLastWin32Error();
                if (error != noMoreFiles) throw new Win32Exception(error);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }
}
