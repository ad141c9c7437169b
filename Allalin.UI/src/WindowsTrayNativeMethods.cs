using System.Runtime.InteropServices;

namespace Allalin.UI;

/// <summary>The Win32 calls and structures <see cref="WindowsTrayNotifier"/> makes its icon and window with.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsTrayNativeMethods
{
    /// <summary>IDI_APPLICATION: the generic application icon.</summary>
    public static readonly nint IdiApplication = 32512;

    /// <summary>
    /// The delegate given as lpfnWndProc must stay referenced for as long as Windows can call it;
    /// once it is collected, a later message calls freed memory.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate nint WindowProcedure(nint window, uint message, nint wParam, nint lParam);

    /// <summary>NIF_* flags: which members of <see cref="NotifyIconData"/> are valid.</summary>
    public static class Nif
    {
        public const uint Message = 0x1;
        public const uint Icon = 0x2;
        public const uint Tip = 0x4;
        public const uint Info = 0x10;
    }

    /// <summary>NIM_* messages for Shell_NotifyIcon.</summary>
    public static class Nim
    {
        public const uint Add = 0x0;
        public const uint Modify = 0x1;
        public const uint Delete = 0x2;
        public const uint SetVersion = 0x4;
    }

    /// <summary>NOTIFYICON_VERSION_*.</summary>
    public static class NotifyIconVersion
    {
        public const uint Vista = 4;
    }

    /// <summary>The window messages the hidden window handles itself.</summary>
    public static class WindowMessageTypes
    {
        public const uint Destroy = 0x0002;
        public const uint Close = 0x0010;
    }

    /// <summary>WNDCLASSEXW.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WindowClass
    {
        /// <summary>
        /// cbSize must hold Marshal.SizeOf&lt;WindowClass&gt;() before RegisterClassExW, and the
        /// fields must keep the native order.
        /// </summary>
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        /// <summary>
        /// Under CharSet.Unicode these strings are passed as pointers to UTF-16 text.
        /// </summary>
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    /// <summary>NOTIFYICONDATAW.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NotifyIconData
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        /// <summary>
        /// ByValTStr keeps room for the terminating null, so at most 127 tip characters survive;
        /// likewise 255 for szInfo and 63 for szInfoTitle.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        /// <summary>
        /// In the native struct this field shares storage with the balloon timeout; NIM_SETVERSION
        /// reads it as the version.
        /// </summary>
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    /// <summary>MSG.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Message
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int x;
        public int y;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint GetModuleHandleW(string? moduleName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern ushort RegisterClassExW(ref WindowClass windowClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterClassW(string className, nint instance);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint RegisterWindowMessageW(string name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyWindow(nint window);

    /// <summary>
    /// It returns 0 after WM_QUIT and -1 on error, so a loop that only tests for nonzero keeps
    /// running on error.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int GetMessageW(out Message message, nint window, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool TranslateMessage(ref Message message);

    [DllImport("user32.dll")]
    public static extern nint DispatchMessageW(ref Message message);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessageW(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// WM_QUIT goes to the calling thread's queue, so this must run on the thread that pumps the
    /// hidden window.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern void PostQuitMessage(int exitCode);

    [DllImport("user32.dll")]
    public static extern nint DefWindowProcW(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// With instance 0 and IdiApplication, this returns a shared system icon, which must not be
    /// passed to DestroyIcon.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint LoadIconW(nint instance, nint iconName);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyIcon(nint icon);

    /// <summary>
    /// The return value is a count of icons; each handle it gives back must be freed with
    /// DestroyIcon.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern uint ExtractIconExW(string file, int index, out nint largeIcon, out nint smallIcon, uint icons);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool Shell_NotifyIconW(uint message, ref NotifyIconData data);
}

/// <summary>What a notification-area balloon says, cut to the shell's buffers.</summary>
internal static class BalloonText
{
    /// <summary>
    /// NIIF_INFO, NIIF_WARNING and NIIF_ERROR. Fit keeps length − 1 characters and adds "…": 200
    /// characters cut to 127 become 126 plus the ellipsis. A length of 0 makes AsSpan throw.
    /// </summary>
    private const uint InfoIcon = 0x1;
    private const uint WarningIcon = 0x2;
    private const uint ErrorIcon = 0x3;

    /// <summary><paramref name="text"/>, ending in an ellipsis where it is longer than <paramref name="length"/>.</summary>
    public static string Fit(string text, int length) =>
        text.Length <= length ? text : string.Concat(text.AsSpan(0, length - 1), "…");

    /// <summary>The NIIF_* icon for the notification's severity.</summary>
    public static uint FlagsFor(NativeNotification notification) => notification.Severity switch
    {
        NotificationSeverity.Error => ErrorIcon,
        NotificationSeverity.Warning => WarningIcon,
        _ => InfoIcon,
    };
}
