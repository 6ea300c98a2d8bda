namespace MireBex.Infrastructure
{
    using Microsoft.Win32;
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows;
    using System.Windows.Interop;

    /// <summary>
    /// Save/open dialog helpers that respect the export permission and log the action.
    /// </summary>
    public static partial class FileDialogs
    {
        /// <summary>
        /// Standard dialog filter syntax: label, a pipe, then the pattern.
        /// </summary>
        public const string CsvFilter = "CSV (*.csv)|*.csv";

        /// <summary>Save dialog + write + toast + audit. Returns false if exporting is not
        /// allowed or the user cancelled.</summary>
        public static bool ExportCsv(string defaultName, string content)
        {
            // The permission check runs before the dialog, so a user without export rights never
            // sees it and nothing is logged.
            if (!AppHost.CanExport) return false;
            // A cancelled dialog returns false here as well, so the audit line is written only for
            // files actually saved.
            if (!SaveCsv(defaultName, content)) return false;
            // Null-conditional, so a missing current user logs an empty name instead of throwing.
            Log.Info($"Exported {defaultName} by {AppHost.CurrentUser?.Username}");
            return true;
        }

        /// <summary>Save dialog + write + toast, with no permission gate.</summary>
        public static bool SaveCsv(string defaultName, string content)
        {
            var dlg = new SaveFileDialog { FileName = defaultName, Filter = CsvFilter, DefaultExt = ".csv" };
            // ShowDialog returns bool?; only an explicit true counts, so a closed dialog (false or
            // null) reads as cancel.
            if (dlg.ShowDialog() != true) return false;
            // An IOException from writing, for example a locked file, propagates to the caller; no
            // toast is shown then.
            File.WriteAllText(dlg.FileName, content, new UTF8Encoding(true));   // BOM → Excel reads it
            Toast.Success(Loc.F("Common.Saved", Path.GetFileName(dlg.FileName)));
            return true;
        }

        /// <summary>Generic open dialog.</summary>
        public static string OpenFile(string filter)
        {
            var dlg = new OpenFileDialog { Filter = filter };
            // Null means cancelled; callers must check before using the path.
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        /// <summary>Generic save dialog.</summary>
        public static string SaveFile(string defaultName, string filter)
        {
            var dlg = new SaveFileDialog { FileName = defaultName, Filter = filter };
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        /// <summary>
        /// Folder picker using the native IFileOpenDialog in folder mode.
        /// <paramref name="initialFolder"/> opens the dialog there when it exists.
        /// </summary>
        public static string PickFolder(string title, string initialFolder)
        {
            // The dialog is a raw COM object and must be released in the finally below, or the
            // shell object leaks.
            var dlg = (IFileOpenDialog)new FileOpenDialogCom();
            try
            {
                dlg.GetOptions(out uint opts);
                // Existing options are kept and only folder-picking flags are OR-ed in;
                // ForceFileSystem keeps virtual shell locations out, so a real path can be
                // returned.
                dlg.SetOptions(opts | FosPickFolders | FosForceFileSystem | FosPathMustExist);
                if (!string.IsNullOrEmpty(title)) dlg.SetTitle(title);
                // A folder that is missing, or that the shell cannot parse (non-zero HRESULT), is
                // skipped silently and the dialog opens at its own default.
                if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder)
                    && SHCreateItemFromParsingName(initialFolder, IntPtr.Zero,
                            typeof(IShellItem).GUID, out var folderItem) == 0)
                {
                    dlg.SetFolder(folderItem);   // SetFolder = stays put; SetDefaultFolder = first visit only
                }

                // Owner = the ACTIVE window, not MainWindow — openers are usually child
                // dialogs, and the dialog must follow the opener both for modality and
                // to appear on that window's monitor.
                var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                            ?? Application.Current?.MainWindow;
                // IntPtr.Zero shows the dialog unowned, hence non-modal to the app, when no window
                // exists.
                var ownerHwnd = owner is null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle;
                // Show uses PreserveSig, so cancel comes back as a non-zero HRESULT instead of an
                // exception.
                if (dlg.Show(ownerHwnd) != 0) return null;   // cancelled
                dlg.GetResult(out var item);
                item.GetDisplayName(SigdnFileSysPath, out var path);
                return path;
            }
            finally { Marshal.ReleaseComObject(dlg); }
        }

        // ---- IFileOpenDialog (shell32), raw COM ------
        private const uint FosPickFolders = 0x00000020, FosForceFileSystem = 0x00000040,
                           FosPathMustExist = 0x00000800, SigdnFileSysPath = 0x80058000;

        /// <summary>
        /// CharSet.Unicode is needed because the shell function takes a wide-character path.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            string path, IntPtr bindContext,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem item);

        /// <summary>
        /// Members must follow the COM vtable order exactly; the unused ones are placeholders that
        /// keep later slots aligned and must never be called.
        /// </summary>
        [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            [PreserveSig] int Show(IntPtr parent);
            void SetFileTypes(); void SetFileTypeIndex(); void GetFileTypeIndex(); void Advise();
            void Unadvise(); void SetOptions(uint options); void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem item); void SetFolder(IShellItem item);
            void GetFolder(); void GetCurrentSelection(); void SetFileName(); void GetFileName();
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel(); void SetFileNameLabel(); void GetResult(out IShellItem item);
        }

        /// <summary>
        /// Same rule: declaration order is the vtable layout, so do not reorder or remove members.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(); void GetParent();
            void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
            void GetAttributes(); void Compare();
        }
    }
}
