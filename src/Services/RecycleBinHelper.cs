using System.IO;
using System.Runtime.InteropServices;

namespace InstallerSweeper.Services;

/// <summary>
/// ファイルを完全削除ではなくゴミ箱へ移動するためのヘルパー。
/// 自前でゴミ箱フォルダ実装を用意するとデータ消失リスクが高いため、
/// OS標準のSHFileOperation(FOF_ALLOWUNDO)に委ねる。
/// </summary>
public static class RecycleBinHelper
{
    private const int FO_DELETE = 0x0003;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_WANTNUKEWARNING = 0x4000;
    private const int ERROR_CANCELLED = 1223;

    /// <summary>
    /// Field order and the Unicode CharSet must match the native SHFILEOPSTRUCTW layout. Reordering
    /// or retyping a field corrupts the marshaled call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        /// <summary>
        /// Left at zero, so the operation has no owner window.
        /// </summary>
        public IntPtr hwnd;
        public int wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT fileOp);

    /// <summary>指定したパスのファイル/フォルダをゴミ箱へ移動する（完全削除はしない）。</summary>
    public static void MoveToRecycleBin(string fullPath)
    {
        // FOF_ALLOWUNDO is what sends the file to the Recycle Bin instead of deleting it. The
        // next two flags suppress the shell's confirmation and progress UI, and FOF_WANTNUKEWARNING
        // still asks before a file that cannot be recycled would be deleted for good.
        var fileOp = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            // pFromは NULL終端を二重にした文字列が必要（ドキュメント通り）
            pFrom = fullPath + "\0\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_WANTNUKEWARNING
        };

        int result = SHFileOperation(ref fileOp);
        // Any nonzero return becomes an IOException carrying the code, so callers can collect
        // per-file failures. A permanent delete that the user declined returns 0 and is reported as
        // ERROR_CANCELLED.
        if (result != 0 || fileOp.fAnyOperationsAborted)
        {
            throw new IOException(Strings.RecycleBinMoveFailed(result != 0 ? result : ERROR_CANCELLED));
        }
    }
}
