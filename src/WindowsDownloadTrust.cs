/*
 * Marks a saved file as downloaded from the given source. It writes a Zone.Identifier alternate
 * data stream on the file and then passes the file to the Windows attachment services COM object.
 * Save ensures this work runs on a single-threaded apartment thread.
 */
namespace Galrazo
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using Microsoft.Win32.SafeHandles;

    public static class WindowsDownloadTrust
    {
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        public static void Save(string path, string source)
        {
            // On a non-STA caller the work moves to a new STA thread. The caller blocks in Join,
            // and any exception from the worker is rethrown here.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                Exception failure = null;
                var worker = new Thread(delegate() { try { SaveCore(path, source); } catch (Exception e) { failure = e; } });
                worker.IsBackground = true;
                worker.SetApartmentState(ApartmentState.STA);
                worker.Start();
                worker.Join();
                if (failure != null) throw failure;
                return;
            }
            SaveCore(path, source);
        }
        static void SaveCore(string path, string source)
        {
            // Opens the file's alternate stream for writing with no sharing, creating the stream
            // or overwriting an existing one. An invalid handle becomes a Win32Exception that
            // carries the last error.
            using (var stream = CreateFile(Path.GetFullPath(path) + ":Zone.Identifier", 0x40000000, 0, IntPtr.Zero, 2, 0, IntPtr.Zero))
            {
                if (stream.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
                using (var tag = new FileStream(stream, FileAccess.Write))
                using (var writer = new StreamWriter(tag, Encoding.ASCII))
                    writer.Write("[ZoneTransfer]\r\nZoneId=3\r\nReferrerUrl=https://galrazo.example/utility-lab/\r\nHostUrl=" + source + "\r\n");
            }
            object value = null;
            try
            {
                // Passing true makes a lookup failure throw instead of returning null. The COM
                // object is released in finally even when one of the calls fails.
                var type = Type.GetTypeFromCLSID(new Guid("4125DD96-E03A-4103-8F70-E0597D803B9C"), true);
                value = Activator.CreateInstance(type);
                var attachment = (IAttachmentExecute)value;
                var client = new Guid("bfae47fa-70f4-4554-90ba-bb3d9c077ebf");
                attachment.SetClientGuid(ref client);
                attachment.SetClientTitle("Team 357 Codex Usage Utility");
                attachment.SetLocalPath(path);
                attachment.SetSource(source);
                attachment.SetReferrer("https://galrazo.example/utility-lab/");
                attachment.Save();
            }
            finally { if (value != null) Marshal.FinalReleaseComObject(value); }
        }
        /// <summary>
        /// Methods on an IUnknown-based COM import map to the interface's slots by declaration
        /// order. None of these entries may be reordered or removed.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("73DB1241-1E85-4581-8E4F-A81E1D0F8C57")]
        interface IAttachmentExecute
        {
            void SetClientTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetClientGuid(ref Guid guid);
            void SetLocalPath([MarshalAs(UnmanagedType.LPWStr)] string path);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void SetSource([MarshalAs(UnmanagedType.LPWStr)] string source);
            void SetReferrer([MarshalAs(UnmanagedType.LPWStr)] string referrer);
            [PreserveSig] int CheckPolicy();
            void Prompt(IntPtr owner, int prompt, out int action);
            void Save();
        }
    }
}
