/*
 * Runs a bare Win32 message loop on the calling thread and supplies cached process facts: the
 * executable path, the startup folder, and the company and product names. Run records the thread
 * id and calls HandleMessage until the terminated flag is set, either by a WM_QUIT taken from the
 * queue or by Exit, which also posts WM_QUIT to that recorded thread. HandleMessage raises Idle
 * each time it finds the queue empty, before it blocks. The name and version getters share
 * internalSyncObject and fill their static fields lazily, falling back from assembly attributes to
 * file version data to the entry type's namespace. NativeMethods holds the user32, kernel32, ole32
 * and version.dll imports and the MSG layout they use.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Threading;

namespace Syromex.Multimedia.Converter
{
    /// <summary>
    /// All state is static, so one message loop and one set of cached values serve the whole
    /// process.
    /// </summary>
    internal static class SimpleApplication
    {
        /// <summary>
        /// Read by the Run loop after every message. Once true it is never reset here, so a later
        /// call to Run returns at once.
        /// </summary>
        private static bool terminated;

        /// <summary>
        /// Zero until Run executes. If Exit runs before Run, the post targets id zero and only the
        /// flag takes effect, so Run returns without looping.
        /// </summary>
        private static int mainThreadId;

        /// <summary>
        /// Filled by ExecutablePath on first read with either a local file path or, for a non-file
        /// code base, a full URI string.
        /// </summary>
        private static string executablePath;

        /// <summary>
        /// Filled by StartupPath without taking the lock; it holds the folder of the process
        /// executable.
        /// </summary>
        private static string startupPath;

        /// <summary>
        /// Typed as object but only ever assigned a FileVersionInfo, which GetAppFileVersionInfo
        /// casts back.
        /// </summary>
        private static object appFileVersion;

        /// <summary>
        /// Null means not yet computed. An empty string that survives every fallback is cached as
        /// it is and never recomputed.
        /// </summary>
        private static string companyName;

        /// <summary>
        /// Follows the same caching rule as companyName; CompanyName may read ProductName while it
        /// already holds the lock.
        /// </summary>
        private static string productName;

        /// <summary>
        /// Type that declares the entry assembly's entry point. With no entry assembly it stays
        /// null and is looked up again on each call.
        /// </summary>
        private static Type mainType;

        /// <summary>
        /// Guards the lazy fields. Monitor locks are reentrant, so CompanyName can reach
        /// GetAppFileVersionInfo, GetAppMainType and ProductName on the same thread without
        /// blocking.
        /// </summary>
        private static object internalSyncObject = new object();

        /// <summary>
        /// Written only through compare-exchange in the event accessors, so concurrent add and
        /// remove calls do not overwrite each other's changes.
        /// </summary>
        private static ThreadExceptionEventHandler threadExceptionHandler;

        /// <summary>
        /// Invoked from HandleMessage on the loop thread each time the queue is found empty.
        /// </summary>
        private static EventHandler idleHandler;




        /// <summary>
        /// The flag is set first so the loop stops after its current message even if the post
        /// fails. Posting WM_QUIT wakes a thread that is blocked in WaitMessage.
        /// </summary>
        public static void Exit()
        {
            terminated = true;
            NativeMethods.PostThreadMessage(mainThreadId, NativeMethods.WM_QUIT, 0, 0);
        }

        /// <summary>
        /// Handles at most one message per call. It peeks first so it can pick the ANSI or Unicode
        /// functions from the target window before it removes the message.
        /// </summary>
        public static void HandleMessage()
        {
            NativeMethods.MSG lpmsg = default(NativeMethods.MSG);
            // With PM_NOREMOVE the message stays queued for the GetMessage call below.
            if (!NativeMethods.PeekMessage(ref lpmsg, NativeMethods.NullHandleRef, 0, 0, NativeMethods.PM_NOREMOVE))
            {
                // Idle fires before the thread blocks, so handlers run once per empty queue rather
                // than in a busy loop.
                OnIdle(EventArgs.Empty);
                // Blocks until new input arrives; this call then returns and the next call reads
                // the message.
                NativeMethods.WaitMessage();
                return;
            }
            // Thread messages have a zero hwnd and take the ANSI path, as do windows that are not
            // Unicode. The same choice is used for retrieval and for dispatch, so both use one
            // character set.
            bool unicodeWindow = lpmsg.hwnd != IntPtr.Zero && NativeMethods.IsWindowUnicode(new HandleRef(null, lpmsg.hwnd));
            if (!unicodeWindow)
            {
                // GetMessage removes the message from the queue, so each message is handled once.
                NativeMethods.GetMessageA(ref lpmsg, NativeMethods.NullHandleRef, 0, 0);
            }
            else
            {
                NativeMethods.GetMessageW(ref lpmsg, NativeMethods.NullHandleRef, 0, 0);
            }
            // WM_QUIT is never dispatched; it only sets the flag that ends Run's loop.
            if (lpmsg.message != NativeMethods.WM_QUIT)
            {
                // TranslateMessage posts character messages generated from key messages, and later
                // calls handle them.
                NativeMethods.TranslateMessage(ref lpmsg);
                if (!unicodeWindow)
                {
                    NativeMethods.DispatchMessageA(ref lpmsg);
                }
                else
                {
                    NativeMethods.DispatchMessageW(ref lpmsg);
                }
            }
            else
            {
                terminated = true;
            }
        }

        /// <summary>
        /// Must run on the thread whose queue should be pumped, because message reads are per
        /// thread and Exit posts to this thread's id. It returns only after terminated is set.
        /// </summary>
        public static void Run()
        {
            // Recorded before the loop so Exit, called from any thread, can post to this thread.
            mainThreadId = NativeMethods.GetCurrentThreadId();
            while (!terminated)
            {
                HandleMessage();
            }
        }

        /// <summary>
        /// The sender is the current thread. The handler is copied to a local first, so a
        /// concurrent remove between the null check and the call cannot leave a null delegate to
        /// invoke.
        /// </summary>
        public static void OnThreadException(Exception e)
        {
            ThreadExceptionEventHandler threadExceptionEventHandler = threadExceptionHandler;
            if (threadExceptionEventHandler != null)
            {
                threadExceptionEventHandler(System.Threading.Thread.CurrentThread, new System.Threading.ThreadExceptionEventArgs(e));
            }
        }

        /// <summary>
        /// Uses the same local-copy pattern as OnThreadException; HandleMessage calls it with
        /// EventArgs.Empty.
        /// </summary>
        public static void OnIdle(EventArgs e)
        {
            EventHandler eventHandler = idleHandler;
            if (eventHandler != null)
            {
                eventHandler(System.Threading.Thread.CurrentThread, e);
            }
        }

        /// <summary>
        /// Adds and removes without a lock. Each attempt builds a new combined delegate and
        /// installs it only if the field still holds the value the attempt started from, and
        /// otherwise retries.
        /// </summary>
        public static event System.Threading.ThreadExceptionEventHandler ThreadException
        {
            add
            {
                System.Threading.ThreadExceptionEventHandler threadExceptionEventHandler = threadExceptionHandler;
                System.Threading.ThreadExceptionEventHandler previous;
                do
                {
                    previous = threadExceptionEventHandler;
                    System.Threading.ThreadExceptionEventHandler combined = (System.Threading.ThreadExceptionEventHandler)Delegate.Combine(previous, value);
                    // CompareExchange returns the field's value before the exchange. If that value
                    // differs from previous, another thread changed the field, and the loop
                    // retries with the newer value.
                    threadExceptionEventHandler = System.Threading.Interlocked.CompareExchange<System.Threading.ThreadExceptionEventHandler>(ref threadExceptionHandler, combined, previous);
                }
                while ((object)threadExceptionEventHandler != (object)previous);
            }
            remove
            {
                System.Threading.ThreadExceptionEventHandler threadExceptionEventHandler = threadExceptionHandler;
                System.Threading.ThreadExceptionEventHandler previous;
                do
                {
                    previous = threadExceptionEventHandler;
                    // Removing a handler that was never added leaves the delegate unchanged, and
                    // the exchange still succeeds.
                    System.Threading.ThreadExceptionEventHandler remaining = (System.Threading.ThreadExceptionEventHandler)Delegate.Remove(previous, value);
                    threadExceptionEventHandler = System.Threading.Interlocked.CompareExchange<System.Threading.ThreadExceptionEventHandler>(ref threadExceptionHandler, remaining, previous);
                }
                while ((object)threadExceptionEventHandler != (object)previous);
            }
        }

        /// <summary>
        /// Applies the same lock-free add and remove pattern as ThreadException to idleHandler.
        /// </summary>
        public static event EventHandler Idle
        {
            add
            {
                EventHandler eventHandler = idleHandler;
                EventHandler previous;
                do
                {
                    previous = eventHandler;
                    EventHandler combined = (EventHandler)Delegate.Combine(previous, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref idleHandler, combined, previous);
                }
                while ((object)eventHandler != (object)previous);
            }
            remove
            {
                EventHandler eventHandler = idleHandler;
                EventHandler previous;
                do
                {
                    previous = eventHandler;
                    EventHandler remaining = (EventHandler)Delegate.Remove(previous, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref idleHandler, remaining, previous);
                }
                while ((object)eventHandler != (object)previous);
            }
        }

        /// <summary>
        /// Asserts path discovery for all files only around GetFullPath, so callers without that
        /// permission can still resolve the path. RevertAssert in finally ends the assertion even
        /// when GetFullPath throws, and the exception then propagates.
        /// </summary>
        internal static string UnsafeGetFullPath(string fileName)
        {
            FileIOPermission fileIOPermission = new FileIOPermission(System.Security.Permissions.PermissionState.None);
            fileIOPermission.AllFiles = FileIOPermissionAccess.PathDiscovery;
            fileIOPermission.Assert();
            string fullPath = fileName;
            try
            {
                fullPath = System.IO.Path.GetFullPath(fileName);
            }
            finally
            {
                CodeAccessPermission.RevertAssert();
            }
            return fullPath;
        }

        /// <summary>
        /// Loads once under the lock. It reads the version resource of the module that holds the
        /// entry point type and asserts read access for that call. Without an entry type it falls
        /// back to ExecutablePath, whose getter makes its own permission demand.
        /// </summary>
        private static FileVersionInfo GetAppFileVersionInfo()
        {
            lock (internalSyncObject)
            {
                if (appFileVersion == null)
                {
                    Type appMainType = GetAppMainType();
                    if (appMainType != null)
                    {
                        FileIOPermission fileIOPermission = new FileIOPermission(System.Security.Permissions.PermissionState.None);
                        fileIOPermission.AllFiles = FileIOPermissionAccess.Read | FileIOPermissionAccess.PathDiscovery;
                        fileIOPermission.Assert();
                        try
                        {
                            appFileVersion = FileVersionInfo.GetVersionInfo(appMainType.Module.FullyQualifiedName);
                        }
                        finally
                        {
                            CodeAccessPermission.RevertAssert();
                        }
                    }
                    else
                    {
                        appFileVersion = FileVersionInfo.GetVersionInfo(ExecutablePath);
                    }
                }
            }
            return (FileVersionInfo)appFileVersion;
        }

        /// <summary>
        /// Example: for an executable whose Main is declared in a class App, mainType becomes App.
        /// It is called from inside other locked getters, which the reentrant lock allows.
        /// </summary>
        private static Type GetAppMainType()
        {
            lock (internalSyncObject)
            {
                if (mainType == null)
                {
                    System.Reflection.Assembly entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
                    if (entryAssembly != null)
                    {
                        mainType = entryAssembly.EntryPoint.ReflectedType;
                    }
                }
            }
            return mainType;
        }

        /// <summary>
        /// The lookup runs once, but the path discovery demand runs on every read. A caller lacking
        /// that permission therefore fails even after another caller has filled the cache.
        /// </summary>
        public static string StartupPath
        {
            get
            {
                if (startupPath == null)
                {
                    System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(260);
                    // 260 is the classic MAX_PATH length, and the null module handle asks for the
                    // current process executable.
                    NativeMethods.GetModuleFileName(NativeMethods.NullHandleRef, stringBuilder, stringBuilder.Capacity);
                    startupPath = System.IO.Path.GetDirectoryName(stringBuilder.ToString());
                }
                new FileIOPermission(FileIOPermissionAccess.PathDiscovery, startupPath).Demand();
                return startupPath;
            }
        }

        /// <summary>
        /// Prefers the entry assembly's code base, so a file URI becomes a local path and any other
        /// scheme is kept as the full URI string. With no entry assembly it uses the process
        /// executable from GetModuleFileName.
        /// </summary>
        public static string ExecutablePath
        {
            get
            {
                if (executablePath == null)
                {
                    System.Reflection.Assembly entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
                    if (entryAssembly == null)
                    {
                        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(260);
                        NativeMethods.GetModuleFileName(NativeMethods.NullHandleRef, stringBuilder, stringBuilder.Capacity);
                        executablePath = UnsafeGetFullPath(stringBuilder.ToString());
                    }
                    else
                    {
                        string escapedCodeBase = entryAssembly.EscapedCodeBase;
                        Uri uri = new Uri(escapedCodeBase);
                        if (uri.Scheme == "file")
                        {
                            // GetLocalPath appends the URI fragment, which LocalPath leaves out,
                            // so a path containing '#' keeps its tail.
                            executablePath = NativeMethods.GetLocalPath(escapedCodeBase);
                        }
                        else
                        {
                            executablePath = uri.ToString();
                        }
                    }
                }
                // The cached value is parsed again on each read, so only file paths get the path
                // discovery demand. A plain local path, such as one from GetModuleFileName, also
                // parses with the file scheme.
                Uri executableUri = new Uri(executablePath);
                if (executableUri.Scheme == "file")
                {
                    new FileIOPermission(FileIOPermissionAccess.PathDiscovery, executablePath).Demand();
                }
                return executablePath;
            }
        }

        /// <summary>
        /// Tries these sources in order: the entry assembly's AssemblyCompanyAttribute, the trimmed
        /// CompanyName from the file version resource, and the first segment of the entry type's
        /// namespace. When that namespace is empty, it uses ProductName.
        /// </summary>
        public static string CompanyName
        {
            get
            {
                lock (internalSyncObject)
                {
                    if (companyName == null)
                    {
                        System.Reflection.Assembly entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
                        if (entryAssembly != null)
                        {
                            object[] customAttributes = entryAssembly.GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false);
                            if (customAttributes != null && customAttributes.Length > 0)
                            {
                                companyName = ((System.Reflection.AssemblyCompanyAttribute)customAttributes[0]).Company;
                            }
                        }
                        if (companyName == null || companyName.Length == 0)
                        {
                            companyName = GetAppFileVersionInfo().CompanyName;
                            if (companyName != null)
                            {
                                companyName = companyName.Trim();
                            }
                        }
                        if (companyName == null || companyName.Length == 0)
                        {
                            // With no entry type the value stays as the version resource left it,
                            // null or empty. Null makes the whole chain run again on the next
                            // read.
                            Type appMainType = GetAppMainType();
                            if (appMainType != null)
                            {
                                string @namespace = appMainType.Namespace;
                                if (!string.IsNullOrEmpty(@namespace))
                                {
                                    // Example: the namespace Alpha.Beta.Gamma gives Alpha, and a
                                    // namespace without a dot, such as Alpha, is used whole.
                                    int firstDot = @namespace.IndexOf(".");
                                    if (firstDot != -1)
                                    {
                                        companyName = @namespace.Substring(0, firstDot);
                                    }
                                    else
                                    {
                                        companyName = @namespace;
                                    }
                                }
                                else
                                {
                                    // ProductName takes the same lock again on this thread, which
                                    // the reentrant lock permits.
                                    companyName = ProductName;
                                }
                            }
                        }
                    }
                }
                return companyName;
            }
        }

        /// <summary>
        /// Uses the same order as CompanyName, but the namespace fallback takes the last segment,
        /// and the final fallback is the entry type's own name.
        /// </summary>
        public static string ProductName
        {
            get
            {
                lock (internalSyncObject)
                {
                    if (productName == null)
                    {
                        System.Reflection.Assembly entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
                        if (entryAssembly != null)
                        {
                            object[] customAttributes = entryAssembly.GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false);
                            if (customAttributes != null && customAttributes.Length > 0)
                            {
                                productName = ((System.Reflection.AssemblyProductAttribute)customAttributes[0]).Product;
                            }
                        }
                        if (productName == null || productName.Length == 0)
                        {
                            productName = GetAppFileVersionInfo().ProductName;
                            if (productName != null)
                            {
                                productName = productName.Trim();
                            }
                        }
                        if (productName == null || productName.Length == 0)
                        {
                            Type appMainType = GetAppMainType();
                            if (appMainType != null)
                            {
                                string @namespace = appMainType.Namespace;
                                if (!string.IsNullOrEmpty(@namespace))
                                {
                                    int lastDot = @namespace.LastIndexOf(".");
                                    // Example: Alpha.Beta.Gamma gives Gamma. With a trailing dot,
                                    // as in "Alpha.", the dot sits at index 5 of a 6-character
                                    // string, so the check fails and the whole string is kept.
                                    if (lastDot != -1 && lastDot < @namespace.Length - 1)
                                    {
                                        productName = @namespace.Substring(lastDot + 1);
                                    }
                                    else
                                    {
                                        productName = @namespace;
                                    }
                                }
                                else
                                {
                                    // Reached for a type in the global namespace, where
                                    // Type.Namespace is null.
                                    productName = appMainType.Name;
                                }
                            }
                        }
                    }
                }
                return productName;
            }
        }

    }

    /// <summary>
    /// Groups the Win32 imports, constants and structures used by SimpleApplication.
    /// </summary>
    internal sealed class NativeMethods
    {
        /// <summary>
        /// Flag values for PeekMessage; PM_NOREMOVE leaves the message queued.
        /// </summary>
        public const int PM_NOREMOVE = 0;

        public const int PM_REMOVE = 1;

        public const int PM_NOYIELD = 2;

        public const int WM_QUIT = 18;

        /// <summary>
        /// Wraps a zero handle. For PeekMessage and GetMessage it selects messages for any window
        /// of the calling thread plus thread messages, and for GetModuleFileName it selects the
        /// current process executable.
        /// </summary>
        public static HandleRef NullHandleRef = new HandleRef();

        [return: MarshalAs(UnmanagedType.Bool)]
        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, EntryPoint = "IsWindowUnicode")]
        public static extern bool IsWindowUnicode(HandleRef hWnd);

        [return: MarshalAs(UnmanagedType.Bool)]
        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, EntryPoint = "GetMessage")]
        public static extern bool GetMessage([In][Out] ref NativeMethods.MSG msg, HandleRef hWnd, int uMsgFilterMin, int uMsgFilterMax);

        /// <summary>
        /// Explicit A and W entry points let HandleMessage pick the character set per window
        /// instead of per platform.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Bool)]
        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true, EntryPoint = "GetMessageA")]
        public static extern bool GetMessageA([In][Out] ref NativeMethods.MSG msg, HandleRef hWnd, int uMsgFilterMin, int uMsgFilterMax);

        [return: MarshalAs(UnmanagedType.Bool)]
        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true, EntryPoint = "GetMessageW")]
        public static extern bool GetMessageW([In][Out] ref NativeMethods.MSG msg, HandleRef hWnd, int uMsgFilterMin, int uMsgFilterMax);

        /// <summary>
        /// Without ExactSpelling, CharSet.Auto lets the runtime bind to the A or W export that
        /// suits the platform.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Bool)]
        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "PeekMessage")]
        public static extern bool PeekMessage([In][Out] ref NativeMethods.MSG msg, HandleRef hwnd, int msgMin, int msgMax, int remove);

        [return: MarshalAs(UnmanagedType.Bool)]
        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, EntryPoint = "TranslateMessage")]
        public static extern bool TranslateMessage([In][Out] ref NativeMethods.MSG msg);

        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, EntryPoint = "WaitMessage")]
        public static extern void WaitMessage();

        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "DispatchMessage")]
        public static extern IntPtr DispatchMessage([In] ref NativeMethods.MSG msg);

        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true, EntryPoint = "DispatchMessageA")]
        public static extern IntPtr DispatchMessageA([In] ref NativeMethods.MSG msg);

        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true, EntryPoint = "DispatchMessageW")]
        public static extern IntPtr DispatchMessageW([In] ref NativeMethods.MSG msg);

        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, EntryPoint = "PostQuitMessage")]
        public static extern void PostQuitMessage(int nExitCode);

        /// <summary>
        /// Returns false when the post fails; Exit ignores the result.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Bool)]
        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "PostThreadMessage")]
        public static extern bool PostThreadMessage(int idThread, int Msg, int wParam, int lParam);

        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true, EntryPoint = "GetCurrentThreadId")]
        public static extern int GetCurrentThreadId();

        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "GetModuleFileName")]
        public static extern int GetModuleFileName(HandleRef hModule, System.Text.StringBuilder buffer, int length);

        /// <summary>
        /// Returns an HRESULT. fDeleteOnRelease decides whether releasing the stream also frees
        /// hglob.
        /// </summary>
        [PreserveSig]
        [DllImport("ole32.dll", ExactSpelling = true)]
        public static extern int CreateStreamOnHGlobal(IntPtr hglob, [MarshalAs(UnmanagedType.Bool)] bool fDeleteOnRelease, [MarshalAs(UnmanagedType.Interface)] out System.Runtime.InteropServices.ComTypes.IStream stm);

        [PreserveSig]
        [DllImport("version.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int VerLanguageName(int langID, System.Text.StringBuilder lpBuffer, int nSize);

        [return: MarshalAs(UnmanagedType.Bool)]
        [DllImport("version.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool VerQueryValue(HandleRef pBlock, string lpSubBlock, ref IntPtr lplpBuffer, out int len);

        [return: MarshalAs(UnmanagedType.Bool)]
        [DllImport("version.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool GetFileVersionInfo(string lptstrFilename, int dwHandle, int dwLen, HandleRef lpData);

        /// <summary>
        /// SetLastError lets callers read the Win32 error through Marshal.GetLastWin32Error when
        /// the returned size is zero.
        /// </summary>
        [DllImport("version.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern int GetFileVersionInfoSize(string lptstrFilename, out int handle);

        [PreserveSig]
        [DllImport("kernel32.dll")]
        public static extern int SetErrorMode(SEM uMode);

        public static string GetLocalPath(string fileName)
        {
            Uri uri = new Uri(fileName);
            return uri.LocalPath + uri.Fragment;
        }

        /// <summary>
        /// Declared as a class with sequential layout, so it marshals by reference with its fields
        /// in the Win32 VS_FIXEDFILEINFO order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class VS_FIXEDFILEINFO
        {
            public int dwSignature;

            public int dwStructVersion;

            /// <summary>
            /// The major and minor parts sit in the high and low words; Util.HIWORD and Util.LOWORD
            /// split them.
            /// </summary>
            public int dwFileVersionMS;

            public int dwFileVersionLS;

            public int dwProductVersionMS;

            public int dwProductVersionLS;

            public int dwFileFlagsMask;

            public int dwFileFlags;

            public int dwFileOS;

            public int dwFileType;

            public int dwFileSubtype;

            public int dwFileDateMS;

            public int dwFileDateLS;
        }

        public static class Util
        {
            /// <summary>
            /// Example: 0x00050003 gives 5. The mask drops the sign bits that the arithmetic shift
            /// copies in, so -1 gives 65535 rather than -1.
            /// </summary>
            public static int HIWORD(int n)
            {
                return n >> 16 & 0xffff;
            }

            /// <summary>
            /// Example: 0x00050003 gives 3.
            /// </summary>
            public static int LOWORD(int n)
            {
                return n & 0xffff;
            }
        }

        /// <summary>
        /// Mirrors the Win32 MSG layout. Structs default to sequential layout, and the POINT member
        /// is flattened into pt_x and pt_y.
        /// </summary>
        [Serializable]
        public struct MSG
        {
            public IntPtr hwnd;

            public int message;

            public IntPtr wParam;

            public IntPtr lParam;

            public int time;

            public int pt_x;

            public int pt_y;
        }

        /// <summary>
        /// Flags for SetErrorMode; SEM_NOGPFAULTERRORBOX takes the implicit next value, 2.
        /// </summary>
        public enum SEM
        {
            SEM_FAILCRITICALERRORS = 1,
            SEM_NOGPFAULTERRORBOX,
            SEM_NOOPENFILEERRORBOX = 32768
        }
    }
}
