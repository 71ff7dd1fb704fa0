/*
 * The user32 calls KakaoMessageSender and KakaoLauncher make, written as on Windows: window
 * queries, focus and foreground, posted keys and characters, SendInput keys and clicks, edit text,
 * the clipboard on an STA thread, and waits scaled by the system DPI.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace AutoTalk
{
    /// user32 P/Invoke wrapper used by KakaoMessageSender / KakaoLauncher.
    /// Only the members those callers use; everything is written as on Windows.
    public static class Win32Api
    {
        // ─── Constants ─────────────────────────────────────────────

        public const int VK_TAB = 0x09;
        public const int VK_RETURN = 0x0D;
        public const int VK_CONTROL = 0x11;
        public const int VK_ESCAPE = 0x1B;
        public const int VK_SPACE = 0x20;
        public const int VK_HOME = 0x24;
        public const int VK_DOWN = 0x28;
        public const int VK_F = 0x46;
        public const int VK_N = 0x4E;
        public const int VK_T = 0x54;

        public const int WM_CLOSE = 0x0010;

        public const uint GA_ROOT = 2;

        private const uint WM_GETTEXT = 0x000D;
        private const uint WM_GETTEXTLENGTH = 0x000E;
        private const uint WM_KEYDOWN = 0x0100;
        private const uint WM_KEYUP = 0x0101;
        private const uint WM_CHAR = 0x0102;

        private const int SW_RESTORE = 9;

        private const uint INPUT_MOUSE = 0;
        private const uint INPUT_KEYBOARD = 1;
        private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
        private const uint MOUSEEVENTF_LEFTUP = 0x0004;
        private const uint MAPVK_VK_TO_VSC = 0;
        private const int LOGPIXELSX = 88;
        private const int DefaultDpi = 96;

        // ─── Structs / delegates ──────────────────────────────────

        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct GUITHREADINFO
        {
            public int cbSize;
            public uint flags;
            public IntPtr hwndActive;
            public IntPtr hwndFocus;
            public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner;
            public IntPtr hwndMoveSize;
            public IntPtr hwndCaret;
            public RECT rcCaret;
        }

        // INPUT = { DWORD type; union { MOUSEINPUT; KEYBDINPUT; HARDWAREINPUT; } }.
        // The union holds an IntPtr (dwExtraInfo), so it is pointer aligned:
        // sizeof(INPUT) = 28 on x86, 40 on x64, as SendInput's cbSize expects.
        [StructLayout(LayoutKind.Sequential)]
        private struct INPUT
        {
            public uint type;
            public InputUnion U;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion
        {
            [FieldOffset(0)] public MOUSEINPUT mi;
            [FieldOffset(0)] public KEYBDINPUT ki;
            [FieldOffset(0)] public HARDWAREINPUT hi;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MOUSEINPUT
        {
            public int dx;
            public int dy;
            public uint mouseData;
            public uint dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct KEYBDINPUT
        {
            public ushort wVk;
            public ushort wScan;
            public uint dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct HARDWAREINPUT
        {
            public uint uMsg;
            public ushort wParamL;
            public ushort wParamH;
        }

        // ─── Plain imports (public) ───────────────────────────────

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindowEnabled(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsHungAppWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "PostMessageW", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        // ─── Private imports ──────────────────────────────────────

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, StringBuilder lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint nInputs, [In] INPUT[] pInputs, int cbSize);

        [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")]
        private static extern uint MapVirtualKey(uint uCode, uint uMapType);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO pgui);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, [MarshalAs(UnmanagedType.Bool)] bool fAttach);

        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW", SetLastError = true)]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        // ─── DPI ──────────────────────────────────────────────────

        private static readonly Lazy<int> _systemDpi = new Lazy<int>(ReadSystemDpi, LazyThreadSafetyMode.ExecutionAndPublication);

        private static int ReadSystemDpi()
        {
            try
            {
                IntPtr hdc = GetDC(IntPtr.Zero);
                if (hdc == IntPtr.Zero) return DefaultDpi;
                try
                {
                    int dpi = GetDeviceCaps(hdc, LOGPIXELSX);
                    return dpi > 0 ? dpi : DefaultDpi;
                }
                finally { ReleaseDC(IntPtr.Zero, hdc); }
            }
            catch (Exception)
            {
                // no user32/gdi32 (or the entry point): documented fallback to 96
                return DefaultDpi;
            }
        }

        /// ms scaled by the system DPI / 96; never below ms.
        public static int Scale(int ms)
        {
            int dpi = _systemDpi.Value;
            double scaled = ms * (dpi / (double)DefaultDpi);
            if (double.IsNaN(scaled) || scaled >= int.MaxValue) return ms <= 0 ? ms : int.MaxValue;
            return Math.Max(ms, (int)Math.Round(scaled));
        }

        /// DPI of the window (GetDpiForWindow); 96 on failure or 0.
        public static int GetEffectiveDpi(IntPtr hwnd)
        {
            try
            {
                uint dpi = GetDpiForWindow(hwnd);
                return dpi == 0 ? DefaultDpi : (int)dpi;
            }
            catch (DllNotFoundException) { return DefaultDpi; }
            catch (EntryPointNotFoundException) { return DefaultDpi; }   // before Windows 10 1607
        }

        // ─── Focus / windows ──────────────────────────────────────

        /// The focused control of the GUI thread that owns the window (GetGUIThreadInfo.hwndFocus).
        public static IntPtr GetFocusedHwndOf(IntPtr top)
        {
            if (top == IntPtr.Zero) return IntPtr.Zero;
            uint tid = GetWindowThreadProcessId(top, out _);
            if (tid == 0) return IntPtr.Zero;
            var gti = new GUITHREADINFO { cbSize = Marshal.SizeOf(typeof(GUITHREADINFO)) };
            return GetGUIThreadInfo(tid, ref gti) ? gti.hwndFocus : IntPtr.Zero;
        }

        /// Restore if minimized, then make it the foreground window
        /// (attaching to the current foreground thread to pass the foreground lock).
        public static void BringWindowToFront(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return;
            if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);

            uint cur = GetCurrentThreadId();
            IntPtr fg = GetForegroundWindow();
            uint fgThread = fg != IntPtr.Zero ? GetWindowThreadProcessId(fg, out _) : 0;
            bool attached = fgThread != 0 && fgThread != cur && AttachThreadInput(cur, fgThread, true);
            try
            {
                BringWindowToTop(hwnd);
                SetForegroundWindow(hwnd);
            }
            finally
            {
                if (attached) AttachThreadInput(cur, fgThread, false);
            }
        }

        /// Attach to the target's input thread, SetFocus on the control, detach.
        public static void ForceFocusToControl(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return;
            uint cur = GetCurrentThreadId();
            uint target = GetWindowThreadProcessId(hwnd, out _);
            if (target == 0) return;
            bool attached = target != cur && AttachThreadInput(cur, target, true);
            try
            {
                SetFocus(hwnd);
            }
            finally
            {
                if (attached) AttachThreadInput(cur, target, false);
            }
        }

        public static string GetWindowTitle(IntPtr hwnd)
        {
            int len = GetWindowTextLength(hwnd);
            if (len <= 0) return string.Empty;
            var sb = new StringBuilder(len + 1);
            GetWindowText(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        public static string GetWindowClassName(IntPtr hwnd)
        {
            var sb = new StringBuilder(256);
            int n = GetClassName(hwnd, sb, sb.Capacity);
            return n > 0 ? sb.ToString() : string.Empty;
        }

        // ─── Edit text ────────────────────────────────────────────

        public static int GetEditTextLength(IntPtr hwnd)
        {
            return SendMessage(hwnd, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero).ToInt32();
        }

        public static string GetEditText(IntPtr hwnd)
        {
            int len = GetEditTextLength(hwnd);
            if (len <= 0) return string.Empty;
            var sb = new StringBuilder(len + 1);
            SendMessage(hwnd, WM_GETTEXT, new IntPtr(sb.Capacity), sb);
            return sb.ToString();
        }

        // ─── Posted (background) keys ─────────────────────────────

        /// WM_KEYDOWN then WM_KEYUP posted to the window.
        public static void PostKeyTo(IntPtr hwnd, int vk)
        {
            uint scan = MapVirtualKey((uint)vk, MAPVK_VK_TO_VSC) & 0xFF;
            long down = 1L | ((long)scan << 16);
            if (IsExtendedKey(vk)) down |= 1L << 24;
            long up = down | (1L << 30) | (1L << 31);
            PostMessage(hwnd, WM_KEYDOWN, new IntPtr(vk), new IntPtr((int)down));
            PostMessage(hwnd, WM_KEYUP, new IntPtr(vk), new IntPtr(unchecked((int)up)));
        }

        /// One WM_CHAR per UTF-16 unit.
        public static void PostTextTo(IntPtr hwnd, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (char ch in text)
                PostMessage(hwnd, WM_CHAR, new IntPtr(ch), new IntPtr(1));
        }

        // ─── SendInput (foreground) ───────────────────────────────

        public static void SendKey(int vk)
        {
            var inputs = new[] { KeyInput(vk, false), KeyInput(vk, true) };
            SendInputs(inputs);
        }

        public static void SendKeyWithModifier(int vk, int modVk)
        {
            var inputs = new[]
            {
                KeyInput(modVk, false),
                KeyInput(vk, false),
                KeyInput(vk, true),
                KeyInput(modVk, true),
            };
            SendInputs(inputs);
        }

        /// Real left click at client coordinates (x, y) of the window.
        public static void RealClickAt(IntPtr hwnd, int x, int y)
        {
            var pt = new POINT { X = x, Y = y };
            ClientToScreen(hwnd, ref pt);
            SetCursorPos(pt.X, pt.Y);
            var inputs = new[]
            {
                MouseInput(MOUSEEVENTF_LEFTDOWN),
                MouseInput(MOUSEEVENTF_LEFTUP),
            };
            SendInputs(inputs);
        }

        private static void SendInputs(INPUT[] inputs)
        {
            SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT)));
        }

        private static INPUT KeyInput(int vk, bool keyUp)
        {
            uint flags = keyUp ? KEYEVENTF_KEYUP : 0;
            if (IsExtendedKey(vk)) flags |= KEYEVENTF_EXTENDEDKEY;
            return new INPUT
            {
                type = INPUT_KEYBOARD,
                U = new InputUnion
                {
                    ki = new KEYBDINPUT
                    {
                        wVk = (ushort)vk,
                        wScan = (ushort)(MapVirtualKey((uint)vk, MAPVK_VK_TO_VSC) & 0xFF),
                        dwFlags = flags,
                        time = 0,
                        dwExtraInfo = IntPtr.Zero,
                    }
                }
            };
        }

        private static INPUT MouseInput(uint flags)
        {
            return new INPUT
            {
                type = INPUT_MOUSE,
                U = new InputUnion
                {
                    mi = new MOUSEINPUT { dx = 0, dy = 0, mouseData = 0, dwFlags = flags, time = 0, dwExtraInfo = IntPtr.Zero }
                }
            };
        }

        /// Navigation keys (PageUp..Down arrows, Insert, Delete) are extended keys.
        private static bool IsExtendedKey(int vk) => (vk >= 0x21 && vk <= 0x28) || vk == 0x2D || vk == 0x2E;

        // ─── Clipboard ────────────────────────────────────────────

        /// Sets the clipboard text on a dedicated STA thread and waits for it.
        public static void SetClipboardText(string text)
        {
            Exception error = null;
            var t = new Thread(() =>
            {
                try
                {
                    if (string.IsNullOrEmpty(text))
                        Clipboard.Clear();
                    else
                        Clipboard.SetDataObject(text, true, 10, 100);   // retries while another app holds the clipboard
                }
                catch (Exception ex) { error = ex; }
            });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
