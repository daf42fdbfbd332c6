/*
 * Opens the operating system's folder chooser and hands the chosen path to a callback. Pick is a
 * coroutine that waits a frame and then drives the native dialog synchronously on the calling
 * thread. On macOS that is an NSOpenPanel through objc_msgSend, and on Windows the shell's file
 * open dialog through COM. A cancel, an unattended run, an unsupported platform, a failure or an
 * empty path all reach the callback as null, and a chosen folder arrives as its full path. The
 * helpers convert strings and objects across the native boundary and release what they obtain.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Torlavex.Photo
{
    /// <summary>
    /// The system's folder dialog, called from the running game.
    /// </summary>
    /// <remarks>
    /// Mac calls it through the Objective-C runtime and Windows through COM:
    /// both are ordinary P/Invoke, so the player compiles nothing and needs
    /// nothing saved beside the application.
    /// </remarks>
    public static class PhotoFolderPicker
    {
        private const string ObjC = "/usr/lib/libobjc.A.dylib";
        /// <summary>
        /// Compared with the value runModal returns; any other answer counts as no choice.
        /// </summary>
        private const long ModalResponseOk = 1;

        /// <summary>Windows: chooses folders, never files.</summary>
        private const uint PickFolders = 0x20;
        /// <summary>Windows: refuses a selection a file system path cannot give back.</summary>
        private const uint ForceFileSystem = 0x40;
        /// <summary>
        /// Windows: the item's file system path.
        /// </summary>
        private const uint FileSystemPath = 0x80058000;
        /// <summary>
        /// Windows: 0x800704C7, the answer to a cancelled dialog.
        /// </summary>
        private const int Cancelled = -2147023673;

        /// <summary>
        /// These turn names into the class and selector pointers that every message below needs.
        /// </summary>
        [DllImport(ObjC)] private static extern IntPtr objc_getClass(string name);
        [DllImport(ObjC)] private static extern IntPtr sel_registerName(string name);

        /// <summary>
        /// One message, no arguments, a pointer back.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern IntPtr Send(IntPtr target, IntPtr selector);

        /// <summary>Runs the panel.  Genuinely long: it holds until the visitor chooses.</summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern long SendLong(IntPtr target, IntPtr selector);

        /// <summary>
        /// Each extern binds the same objc_msgSend entry point with its own signature, because the
        /// runtime passes whatever arguments the selector expects and the declared types must match
        /// them. SendBool marshals its flag as one byte.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern void SendBool(IntPtr target, IntPtr selector, [MarshalAs(UnmanagedType.I1)] bool value);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern void SendPtr(IntPtr target, IntPtr selector, IntPtr value);

        /// <summary>
        /// This extern is for messages that take one pointer and return an object, such as
        /// fileURLWithPath:.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern IntPtr SendPtrRet(IntPtr target, IntPtr selector, IntPtr value);

        /// <summary>
        /// The array goes across as a pointer to its first byte, so it must end in a zero byte;
        /// NSString supplies that byte.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern IntPtr SendBytes(IntPtr target, IntPtr selector, byte[] value);

        /// <summary>
        /// The dialog's parent, for modality; zero when the process has none.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        /// <summary>
        /// Shows the system's folder dialog.
        /// </summary>
        /// <param name="start">The folder the dialog opens in, when it exists.</param>
        /// <param name="done">
        /// Gets the folder the visitor chose, or null for Cancel.
        /// </param>
        /// <remarks>
        /// The panel blocks the calling thread while it is up, and on the
        /// process's main thread that thread is the one that renders, so the
        /// picker runs a frame later, outside the button's own event.
        /// </remarks>
        public static IEnumerator Pick(string start, Action<string> done)
        {
            yield return null;   // Not inside the button's own event.

            string choice = null;
            // In an unattended run, the callback gets null at once, without touching native code.
            if (LaunchArguments.Unattended)
            {
                Debug.Log("PhotoFolderPicker: unattended run, so no folder picker (as Cancel)");
                done(null);
                yield break;
            }
            try
            {
                // Platforms other than macOS and Windows fall through to null and reach the
                // callback as Cancel.
                choice = Application.platform switch
                {
                    RuntimePlatform.OSXPlayer or RuntimePlatform.OSXEditor => PickMac(start),
                    RuntimePlatform.WindowsPlayer or RuntimePlatform.WindowsEditor => PickWindows(start),
                    _ => null,
                };
            }
            catch (Exception e)
            {
                // Any exception from native binding or COM, including a failing HRESULT from a
                // dialog method, is logged and reported as no choice rather than escaping the
                // coroutine.
                Debug.LogWarning($"PhotoFolderPicker: the folder picker failed: {e.GetType().Name}: {e.Message}");
                choice = null;
            }
            // An empty path is folded into null so the callback sees a single value for no choice.
            done(string.IsNullOrEmpty(choice) ? null : choice);
        }

        private static string PickMac(string start)
        {
            // Every setting is sent before runModal, which blocks until the visitor answers.
            IntPtr panel = Send(Class("NSOpenPanel"), Sel("openPanel"));
            if (panel == IntPtr.Zero)
            {
                return null;
            }
            SendBool(panel, Sel("setCanChooseDirectories:"), true);
            SendBool(panel, Sel("setCanChooseFiles:"), false);
            SendBool(panel, Sel("setAllowsMultipleSelection:"), false);
            SendBool(panel, Sel("setCanCreateDirectories:"), true);
            SendPtr(panel, Sel("setPrompt:"), NSString("Choose"));
            // A start folder that is empty or does not exist is ignored, and the panel opens in
            // its own default place.
            if (!string.IsNullOrEmpty(start) && Directory.Exists(start))
            {
                IntPtr url = SendPtrRet(Class("NSURL"), Sel("fileURLWithPath:"), NSString(start));
                SendPtr(panel, Sel("setDirectoryURL:"), url);
            }
            if (SendLong(panel, Sel("runModal")) != ModalResponseOk)
            {
                return null;
            }
            // The panel's URL becomes a path string and then C bytes, which Utf8 copies into a
            // managed string.
            IntPtr chosen = Send(panel, Sel("URL"));
            if (chosen == IntPtr.Zero)
            {
                return null;
            }
            IntPtr path = Send(chosen, Sel("path"));
            return Utf8(Send(path, Sel("UTF8String")));
        }

        /// <summary>
        /// The class object a selector is sent to.
        /// </summary>
        private static IntPtr Class(string name)
        {
            return objc_getClass(name);
        }

        /// <summary>
        /// A selector, by name: selectors are uniqued C strings the runtime
        /// keeps, so the same name always comes back the same pointer.
        /// </summary>
        private static IntPtr Sel(string name)
        {
            return sel_registerName(name);
        }

        /// <summary>
        /// NSString copies the bytes it is given, so the array need outlive
        /// only the call.
        /// </summary>
        private static IntPtr NSString(string text)
        {
            // The appended zero ends the C string that stringWithUTF8String: reads, so "Choose"
            // becomes seven bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(text + "\0");
            return SendBytes(Class("NSString"), Sel("stringWithUTF8String:"), bytes);
        }

        /// <summary>
        /// Ends at the first zero byte, which is how UTF8String terminates.
        /// </summary>
        private static string Utf8(IntPtr text)
        {
            if (text == IntPtr.Zero)
            {
                return null;
            }
            // This loop counts bytes up to the terminator, and the copy takes exactly that many:
            // for "/tmp" the count stops at 4 and the zero is not copied.
            int length = 0;
            while (Marshal.ReadByte(text, length) != 0)
            {
                length++;
            }
            byte[] bytes = new byte[length];
            Marshal.Copy(text, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        // ------------------------------------------------------------------
        // Windows, through COM: a folder chooser.
        // https://learn.microsoft.com/windows/win32/shell/common-file-dialog
        // ------------------------------------------------------------------

        private static readonly Guid FileOpenDialogClass =
            new("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7");
        /// <summary>
        /// A static readonly field cannot be passed by ref, so PickWindows copies these identifiers
        /// into locals before each COM call.
        /// </summary>
        private static readonly Guid FileDialogInterface =
            new("42f85136-db7e-439c-85f1-e4075d135fc8");
        private static readonly Guid ShellItemInterface =
            new("43826D1E-E718-42EE-BC55-A1E261C37BFE");

        /// <summary>
        /// The dialog's vtable, in order, up to the last slot used: slots not
        /// used are still declared, because a COM object is called by its
        /// offset, not by its method's name.
        /// </summary>
        [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            /// <summary>
            /// PreserveSig makes Show return its HRESULT instead of throwing, so a cancel arrives
            /// as a value; the other methods turn a failing HRESULT into an exception that Pick
            /// catches.
            /// </summary>
            [PreserveSig] int Show(IntPtr parent);
            void SetFileTypes(uint count, IntPtr filters);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem item);
            void SetFolder(IShellItem item);
            void GetFolder(out IShellItem item);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName(out IntPtr name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
        }

        /// <summary>
        /// Slots are declared in order through Compare for the same reason, though only
        /// GetDisplayName is called.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr context, ref Guid handler, ref Guid interfaceId, out IntPtr result);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint kind, out IntPtr name);
            void GetAttributes(uint mask, out uint attributes);
            void Compare(IShellItem other, uint hint, out int order);
        }

        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance(
            ref Guid classId, IntPtr outer, uint context, ref Guid interfaceId,
            [MarshalAs(UnmanagedType.Interface)] out object made);

        [DllImport("ole32.dll")]
        private static extern void CoTaskMemFree(IntPtr memory);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            string path, IntPtr context, ref Guid interfaceId, out IShellItem item);

        private static string PickWindows(string start)
        {
            const int clsctxInprocServer = 0x1;
            Guid classId = FileOpenDialogClass;
            Guid interfaceId = FileDialogInterface;
            // The dialog is created in-process and cast to IFileDialog; a nonzero HRESULT or a
            // failed cast is logged with its code and gives null.
            int made = CoCreateInstance(ref classId, IntPtr.Zero, clsctxInprocServer, ref interfaceId, out object instance);
            if (made != 0 || instance is not IFileDialog dialog)
            {
                Debug.LogWarning($"PhotoFolderPicker: no file dialog (0x{made:X8})");
                return null;
            }
            try
            {
                dialog.GetOptions(out uint options);
                // The current options are read first and the two flags ORed in, so the dialog's
                // own defaults are kept.
                dialog.SetOptions(options | PickFolders | ForceFileSystem);
                if (!string.IsNullOrEmpty(start) && Directory.Exists(start))
                {
                    Guid shellIid = ShellItemInterface;
                    // The start folder becomes a shell item only when it parses, and the item is
                    // released right after SetFolder, whether or not that call throws.
                    if (SHCreateItemFromParsingName(start, IntPtr.Zero, ref shellIid, out IShellItem folder) == 0
                        && folder != null)
                    {
                        try
                        {
                            dialog.SetFolder(folder);
                        }
                        finally
                        {
                            Marshal.ReleaseComObject(folder);
                        }
                    }
                }
                // GetActiveWindow supplies the parent, and a zero handle leaves the dialog without
                // an owner; Show blocks until the dialog closes.
                int shown = dialog.Show(GetActiveWindow());
                // A cancel returns null without logging; any other failing HRESULT is logged
                // first.
                if (shown == Cancelled)
                {
                    return null;
                }
                if (shown != 0)
                {
                    Debug.LogWarning($"PhotoFolderPicker: the file dialog answered 0x{shown:X8}");
                    return null;
                }
                dialog.GetResult(out IShellItem result);
                if (result == null)
                {
                    return null;
                }
                try
                {
                    // GetDisplayName allocates the path in COM task memory, and it is copied into
                    // a managed string before CoTaskMemFree runs in the finally.
                    result.GetDisplayName(FileSystemPath, out IntPtr text);
                    if (text == IntPtr.Zero)
                    {
                        return null;
                    }
                    try
                    {
                        return Marshal.PtrToStringUni(text);
                    }
                    finally
                    {
                        CoTaskMemFree(text);
                    }
                }
                finally
                {
                    // The result is released before the dialog, on every way out of its block,
                    // including exceptions.
                    Marshal.ReleaseComObject(result);
                }
            }
            finally
            {
                // The dialog is released last, after the result, however the outer try is left.
                Marshal.ReleaseComObject(dialog);
            }
        }
    }
}
