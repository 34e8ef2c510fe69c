/*
 * Gets the current user's Downloads folder from the shell's known-folder API, falling back to
 * Downloads under the user profile if the call fails.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace InstallerSweeper.Services;

internal static class KnownFolders
{
    private static readonly Guid DownloadsFolderId = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
        uint dwFlags,
        IntPtr hToken,
        out IntPtr pszPath);

    public static string GetDownloadsPath()
    {
        // A non-zero HRESULT means failure; flags 0 and a zero token ask for the current user's
        // default path.
        int result = SHGetKnownFolderPath(DownloadsFolderId, 0, IntPtr.Zero, out IntPtr pathPointer);
        if (result != 0)
        {
            // フォールバック: USERPROFILE\Downloads
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        try
        {
            return Marshal.PtrToStringUni(pathPointer) ?? string.Empty;
        }
        finally
        {
            // The shell allocates the string with the COM task allocator, so it is freed here
            // after being copied into a managed string.
            Marshal.FreeCoTaskMem(pathPointer);
        }
    }
}
