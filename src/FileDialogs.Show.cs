/*
 * Opens a Windows common file dialog through raw COM vtable calls. Show creates the open or save
 * dialog, sets options, filter, default extension, title, name and start folder, shows it over
 * owner, and reads the chosen item's file-system path. The native strings, the item and the dialog
 * are all freed or released in the finally block once the dialog is done.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PribeZa;

// The COM calls FileDialogs.cs relies on: one dialog opened, set up, shown and read, slot by slot.
internal static partial class FileDialogs
{
    /// <summary>
    /// Calls a vtable method that takes one pointer-sized argument and returns an HRESULT.
    /// </summary>
    private static unsafe int CallPtr(void** vtbl, int slot, IntPtr self, IntPtr arg)
        => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)vtbl[slot])(self, arg);

    /// <summary>
    /// The object's first pointer is its vtable; the reference count that Release returns is
    /// discarded.
    /// </summary>
    private static unsafe void ReleaseCom(IntPtr obj)
    {
        void** vtbl = *(void***)obj;
        ((delegate* unmanaged[Stdcall]<IntPtr, uint>)vtbl[VtRelease])(obj);
    }

    private static unsafe string? Show(bool save, IntPtr owner, string title, string filterName, string extension,
        string initialFolder, string? suggestedName, bool folderOnly, string? extraTypes)
    {
        Guid clsid = save ? ClsidFileSaveDialog : ClsidFileOpenDialog;
        Guid iid = save ? IidFileSaveDialog : IidFileOpenDialog;
        int hr = CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_INPROC_SERVER, ref iid, out IntPtr dialog);
        if (hr != 0 || dialog == IntPtr.Zero)
        {
            Trace.WriteLine($"[dialog] ピッカーを作れません hr=0x{hr:X8}");
            return null;
        }
        var strings = new List<IntPtr>();
        // Each HGlobal string is recorded so it stays alive across the COM calls that read it and
        // is freed at the end.
        IntPtr Str(string s) { IntPtr p = Marshal.StringToHGlobalUni(s); strings.Add(p); return p; }
        IntPtr item = IntPtr.Zero;
        try
        {
            void** vtbl = *(void***)dialog;
            // Folder picking takes the place of both the overwrite prompt (save) and the
            // must-exist check (open).
            uint options = FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST
                | (folderOnly ? FOS_PICKFOLDERS : save ? FOS_OVERWRITEPROMPT : FOS_FILEMUSTEXIST);
            ((delegate* unmanaged[Stdcall]<IntPtr, uint, int>)vtbl[VtSetOptions])(dialog, options);
            // extraTypes wins over extension; an extension of ".json" alone becomes the spec
            // "*.json".
            string? spec = folderOnly ? null : extraTypes ?? (extension.Length > 0 ? "*" + extension : null);
            if (spec is not null)
            {
                var filter = new FilterSpec { Name = Str(filterName), Spec = Str(spec) };
                ((delegate* unmanaged[Stdcall]<IntPtr, uint, FilterSpec*, int>)vtbl[VtSetFileTypes])(dialog, 1, &filter);
            }
            // The dialog takes the default extension without its dot, so ".json" is passed as
            // "json".
            if (!folderOnly && extension.Length > 0) CallPtr(vtbl, VtSetDefaultExtension, dialog, Str(extension.TrimStart('.')));
            if (!string.IsNullOrEmpty(title)) CallPtr(vtbl, VtSetTitle, dialog, Str(title));
            if (!string.IsNullOrEmpty(suggestedName)) CallPtr(vtbl, VtSetFileName, dialog, Str(suggestedName));
            ApplyFolder(dialog, vtbl, initialFolder);

            hr = CallPtr(vtbl, VtShow, dialog, owner);
            // A cancel returns null quietly, while every other failure is traced first.
            if (hr == ERROR_CANCELLED) return null;
            if (hr != 0)
            {
                Trace.WriteLine($"[dialog] ピッカーを表示できません hr=0x{hr:X8}");
                return null;
            }
            hr = ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)vtbl[VtGetResult])(dialog, &item);
            if (hr != 0 || item == IntPtr.Zero) return null;
            void** itemVtbl = *(void***)item;
            IntPtr path;
            // The path string is COM task memory, so it is copied into a managed string and then
            // freed with CoTaskMemFree.
            hr = ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)itemVtbl[VtShellItemGetDisplayName])(item, SIGDN_FILESYSPATH, &path);
            if (hr != 0 || path == IntPtr.Zero) return null;
            try { return Marshal.PtrToStringUni(path); }
            finally { CoTaskMemFree(path); }
        }
        finally
        {
            // The item is released before the dialog that produced it.
            if (item != IntPtr.Zero) ReleaseCom(item);
            ReleaseCom(dialog);
            foreach (var p in strings) Marshal.FreeHGlobal(p);
        }
    }
}
