using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace BraneRen
{
    /// <summary>
    /// File operations on the results: copy, move, links, icons and the properties sheet
    /// </summary>
    public class File32
    {
        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_SMALLICON = 0x1;
        private const uint SEE_MASK_INVOKEIDLIST = 0xC;
        private const int SW_SHOW = 5;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHELLEXECUTEINFO
        {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            public string lpVerb;
            public string lpFile;
            public string lpParameters;
            public string lpDirectory;
            public int nShow;
            public IntPtr hInstApp;
            public IntPtr lpIDList;
            public string lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon;
            public IntPtr hProcess;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, int dwFlags);

        /// <summary>
        /// Copies each file into destPath under its own name; a file that fails is reported and
        /// the rest still go.
        /// </summary>
        public void CopyFiles(List<string> files, string destPath)
        {
            foreach (string file in files)
            {
                try
                {
                    File.Copy(file, Path.Combine(destPath, Path.GetFileName(file)));
                }
                catch (Exception ex)
                {
                    ShowError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Moves each file into destPath under its own name; a file that fails is reported and
        /// the rest still go.
        /// </summary>
        public void MoveFiles(List<string> files, string destPath)
        {
            foreach (string file in files)
            {
                try
                {
                    File.Move(file, Path.Combine(destPath, Path.GetFileName(file)));
                }
                catch (Exception ex)
                {
                    ShowError(ex.Message);
                }
            }
        }

        /// <summary>
        /// The small shell icon of a file or folder, or null when the shell has none.
        /// </summary>
        public static BitmapSource GetIconForPath(string path)
        {
            SHFILEINFO info = new SHFILEINFO();
            SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_ICON | SHGFI_SMALLICON);

            if (info.hIcon == IntPtr.Zero)
                return null;

            BitmapSource icon = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            DestroyIcon(info.hIcon);
            return icon;
        }

        /// <summary>
        /// Puts a hard link to target at each path in files.
        /// </summary>
        public static void CreateHardLinks(List<string> files, string target)
        {
            foreach (string file in files)
            {
                if (!CreateHardLink(file, target, IntPtr.Zero))
                {
                    ShowError(new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
            }
        }

        /// <summary>
        /// Puts a symbolic link to the file target at each path in files.
        /// </summary>
        public static void CreateSymLinks(List<string> files, string target)
        {
            foreach (string file in files)
            {
                if (!CreateSymbolicLink(file, target, 0))
                {
                    ShowError(new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
            }
        }

        /// <summary>
        /// Opens the Windows properties sheet of the file.
        /// </summary>
        public static void ShowFileProperties(string file)
        {
            SHELLEXECUTEINFO info = new SHELLEXECUTEINFO();
            info.cbSize = Marshal.SizeOf(info);
            info.fMask = SEE_MASK_INVOKEIDLIST;
            info.lpVerb = "properties";
            info.lpFile = file;
            info.nShow = SW_SHOW;
            ShellExecuteEx(ref info);
        }

        /// <summary>
        /// Kept apart so that CopyFiles and MoveFiles name no WPF type.
        /// </summary>
        private static void ShowError(string message)
        {
            MessageBox.Show(message);
        }
    }
}
