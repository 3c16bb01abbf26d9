/*
 * Wraps the Windows shell browse dialog as a WinForms common dialog. RunDialog builds a BROWSEINFO
 * from the flag properties and shows the dialog. It then converts the returned item ID list to a
 * file-system path, stores it in SelectedPath and frees the list. While the dialog is open, the
 * shell calls OnBrowseEvent, which can copy the current selection's path into the dialog's edit
 * box. Reset puts every property back to its initial value.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NorriRix
{
    /// <summary>
    /// The shell's browse dialog (SHBrowseForFolder), which unlike FolderBrowserDialog can also
    /// pick files and network shares. Each flag property sets its BROWSEINFO flag.
    /// </summary>
    public class FolderOrFileBrowser : System.Windows.Forms.CommonDialog
    {
        /// <summary>
        /// Characters reserved for the display-name buffer and for each path buffer.
        /// </summary>
        private const int MAX_PATH = 260;
        private const uint BIF_DONTGOBELOWDOMAIN = 0x0002;
        private const uint BIF_EDITBOX = 0x0010;
        private const uint BIF_NEWDIALOGSTYLE = 0x0040;
        private const uint BIF_NONEWFOLDERBUTTON = 0x0200;
        private const uint BIF_BROWSEINCLUDEFILES = 0x4000;
        /// <summary>
        /// Callback message sent when the selection changes; lParam then holds the ID list of the
        /// new selection.
        /// </summary>
        private const int BFFM_SELCHANGED = 2;

        private delegate int BrowseCallbackProc(IntPtr hwnd, int message, IntPtr lParam, IntPtr data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BROWSEINFO
        {
            public IntPtr hwndOwner;
            public IntPtr pidlRoot;
            public string pszDisplayName;
            public string lpszTitle;
            public uint ulFlags;
            public BrowseCallbackProc lpfn;
            public IntPtr lParam;
            public int iImage;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHBrowseForFolder(ref BROWSEINFO browseInfo);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SHGetPathFromIDList(IntPtr pidl, StringBuilder path);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetWindowText(IntPtr hwnd, string text);

        public string Description { get; set; } = string.Empty;

        public string SelectedPath { get; set; } = string.Empty;

        public bool DontIncludeNetworkFoldersBelowDomainLevel { get; set; }

        public bool NewStyle { get; set; } = true;

        public bool ShowBothFilesAndFolders { get; set; }

        public bool ShowEditBox { get; set; }

        /// <summary>
        /// Shows the selected item's full path in the edit box as the selection changes.
        /// </summary>
        public bool ShowFullPathInEditBox { get; set; }

        public bool ShowNewFolderButton { get; set; } = true;

        public override void Reset()
        {
            Description = string.Empty;
            SelectedPath = string.Empty;
            DontIncludeNetworkFoldersBelowDomainLevel = false;
            NewStyle = true;
            ShowBothFilesAndFolders = false;
            ShowEditBox = false;
            ShowFullPathInEditBox = false;
            ShowNewFolderButton = true;
        }

        protected override bool RunDialog(IntPtr hwndOwner)
        {
            // Example: with NewStyle and ShowEditBox on and the rest left at their defaults, the
            // flags are 0x0040 | 0x0010 = 0x0050. BIF_NONEWFOLDERBUTTON works the other way round
            // from its property and is added only when ShowNewFolderButton is false.
            var browseInfo = new BROWSEINFO
            {
                hwndOwner = hwndOwner,
                pszDisplayName = new string('\0', MAX_PATH),
                lpszTitle = Description,
                ulFlags = (DontIncludeNetworkFoldersBelowDomainLevel ? BIF_DONTGOBELOWDOMAIN : 0)
                    | (NewStyle ? BIF_NEWDIALOGSTYLE : 0)
                    | (ShowBothFilesAndFolders ? BIF_BROWSEINCLUDEFILES : 0)
                    | (ShowEditBox ? BIF_EDITBOX : 0)
                    | (ShowNewFolderButton ? 0 : BIF_NONEWFOLDERBUTTON),
                lpfn = OnBrowseEvent
            };

            var pidl = SHBrowseForFolder(ref browseInfo);
            // Keeps the callback delegate reachable until the shell call returns, so the garbage
            // collector cannot collect it while the shell may still call it.
            GC.KeepAlive(browseInfo.lpfn);
            // A zero ID list means no item was chosen, and SelectedPath keeps its earlier value.
            if (pidl == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                var path = new StringBuilder(MAX_PATH);
                // An item with no file-system path fails here and counts as not chosen.
                if (!SHGetPathFromIDList(pidl, path))
                {
                    return false;
                }
                SelectedPath = path.ToString();
                return true;
            }
            finally
            {
                // The shell allocates the ID list with the COM task allocator. It is freed here on
                // every way out of the try block, including the false return.
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        /// <summary>
        /// Acts only on selection changes and only when ShowFullPathInEditBox is on. It finds the
        /// dialog's first Edit child window and, if the new selection resolves to a path, writes
        /// that path into it.
        /// </summary>
        private int OnBrowseEvent(IntPtr hwnd, int message, IntPtr lParam, IntPtr data)
        {
            if (message == BFFM_SELCHANGED && ShowFullPathInEditBox)
            {
                var path = new StringBuilder(MAX_PATH);
                var editBox = FindWindowEx(hwnd, IntPtr.Zero, "Edit", null);
                if (editBox != IntPtr.Zero && SHGetPathFromIDList(lParam, path))
                {
                    SetWindowText(editBox, path.ToString());
                }
            }
            return 0;
        }
    }
}
