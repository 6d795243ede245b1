/*
 * Drives the Windows common item dialog through raw COM calls. The public methods for saving,
 * opening and picking a folder all forward to a shared Show routine, passing flags for save mode,
 * folder-only selection and an extra filter pattern. Interface methods are reached by vtable slot
 * index rather than through declared interfaces, so each COM pointer that is obtained must be
 * released explicitly. Cancelling gives null rather than an exception.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PribeZa;

/// <summary>Win32 のファイル選択ウィンドウを COM で直接呼ぶ。
/// 親にアプリのウィンドウの HWND を渡し、ピッカーがアプリの背面に隠れないようにする。</summary>
internal static partial class FileDialogs
{
    // COM オブジェクトの vtbl で並ぶ順
    private const int VtRelease = 2;
    /// <summary>
    /// Slots 0 to 2 belong to IUnknown, and Show comes right after them. The other dialog indices
    /// count on from there through the IFileDialog methods.
    /// </summary>
    private const int VtShow = 3;
    private const int VtSetFileTypes = 4;
    private const int VtSetOptions = 9;
    private const int VtSetFolder = 12;
    private const int VtSetFileName = 15;
    private const int VtSetTitle = 17;
    private const int VtGetResult = 20;
    private const int VtSetDefaultExtension = 22;
    /// <summary>
    /// This index is into the IShellItem vtable, not the dialog's.
    /// </summary>
    private const int VtShellItemGetDisplayName = 5;

    private const uint CLSCTX_INPROC_SERVER = 1u;
    /// <summary>
    /// Asks IShellItem::GetDisplayName for a file system path.
    /// </summary>
    private const uint SIGDN_FILESYSPATH = 0x80058000;

    /// 保存先が既にあれば上書きしてよいか確かめる。
    private const uint FOS_OVERWRITEPROMPT = 0x00000002;
    private const uint FOS_FORCEFILESYSTEM = 0x00000040;
    private const uint FOS_PICKFOLDERS = 0x00000020;
    private const uint FOS_PATHMUSTEXIST = 0x00000800;
    private const uint FOS_FILEMUSTEXIST = 0x00001000;
    /// <summary>
    /// The HRESULT form of the Win32 cancel error, which the dialog returns when the user closes it
    /// without choosing.
    /// </summary>
    private const int ERROR_CANCELLED = unchecked((int)0x800704C7);

    /// <summary>
    /// Class and interface IDs for the common open and save dialogs and for IShellItem.
    /// </summary>
    private static Guid ClsidFileOpenDialog = new("dc1c5a9c-e88a-4dde-a5a1-60f82a20aef7");
    private static Guid ClsidFileSaveDialog = new("c0b4e2f3-ba21-4773-8dba-335ec946eb8b");
    private static Guid IidFileOpenDialog = new("d57c7288-d4ad-4768-be02-9d969532d960");
    private static Guid IidFileSaveDialog = new("84bccd23-5fde-4cdb-aea4-af64b83d78ab");
    private static Guid IidShellItem = new("43826d1e-e718-42ee-bc55-a1e261c37bfe");

    /// <summary>
    /// Layout of the native filter entry: one pointer to a display name and one pointer to a
    /// pattern string.
    /// </summary>
    private struct FilterSpec
    {
        public IntPtr Name;
        public IntPtr Spec;
    }

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, uint context, ref Guid iid, out IntPtr obj);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, IntPtr bc, ref Guid riid, out IntPtr item);

    [DllImport("ole32.dll")]
    private static extern void CoTaskMemFree(IntPtr ptr);

    public static string? SaveFile(IntPtr owner, string title, string filterName, string extension, string initialFolder,
        string suggestedName)
    {
        return Show(save: true, owner, title, filterName, extension, initialFolder, suggestedName, folderOnly: false, extraTypes: null);
    }

    /// <summary>読込用。選択できる種類は filterName だけで、選んだパスを返す（取消なら null）。</summary>
    public static string? OpenFile(IntPtr owner, string title, string filterName, string extension, string initialFolder)
    {
        return Show(save: false, owner, title, filterName, extension, initialFolder, null, folderOnly: false, extraTypes: null);
    }

    /// <summary>拡張子の違う候補を 1 つのピッカーで選ばせるための読込。
    /// extensions の先頭を既定の拡張子にし、initialFileName を初期表示に渡せる。
    /// extensions が空なら開かずに null を返す。</summary>
    public static string? OpenFile(IntPtr owner, string title, string filterName,
        IReadOnlyList<string> extensions, string initialFolder, string? initialFileName)
    {
        if (extensions == null || extensions.Count == 0)
        {
            return null;
        }
        // Example: extensions .wav and .flac give the pattern *.wav;*.flac, so each entry is
        // expected to include its leading dot.
        string pattern = string.Join(";", extensions.Select(e => "*" + e));
        return Show(save: false, owner, title, filterName, extensions[0], initialFolder,
            initialFileName, folderOnly: false, extraTypes: pattern);
    }

    /// <summary>出力フォルダ選択用。選んだフォルダのパスを返す（取消なら null）。</summary>
    public static string? PickFolder(IntPtr owner, string title, string initialFolder = "")
    {
        // Folder picking passes empty filter and extension values and sets folderOnly.
        return Show(save: false, owner, title, filterName: "", extension: "", initialFolder,
            suggestedName: null, folderOnly: true, extraTypes: null);
    }

    /// <summary>初期フォルダを渡す（開けなくても失敗にしない）。</summary>
    private static unsafe void ApplyFolder(IntPtr dialog, void** vtbl, string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        // Starts at zero so the finally block can tell whether there is a shell item to release.
        IntPtr item = IntPtr.Zero;
        try
        {
            Guid iid = IidShellItem;
            int hr = SHCreateItemFromParsingName(folder, IntPtr.Zero, ref iid, out item);
            if (hr != 0 || item == IntPtr.Zero)
            {
                // A bad or missing folder is only traced, and the dialog is left without an
                // initial folder.
                Trace.WriteLine($"[dialog] 初期フォルダを開けません: {folder} hr=0x{hr:X8}");
                return;
            }

            // SetFolder receives the shell item while this method still holds it. The finally
            // block releases it afterwards, whether the call succeeds or fails.
            CallPtr(vtbl, VtSetFolder, dialog, item);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[dialog] 初期フォルダの指定に失敗: " + ex.Message);
        }
        finally
        {
            if (item != IntPtr.Zero)
            {
                ReleaseCom(item);
            }
        }
    }
}
