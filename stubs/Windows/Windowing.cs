/*
 * Stand-in for the WinUI window APIs that App calls to size and centre its window: the native
 * window and its handle, window IDs, AppWindow and the display area. AppWindow only keeps the
 * size and place it is given; the display's work area is 1920 by 1040.
 */
namespace Windows.Graphics
{
    public struct SizeInt32
    {
        public int Width;
        public int Height;

        public SizeInt32(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct PointInt32
    {
        public int X;
        public int Y;

        public PointInt32(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    public struct RectInt32
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public RectInt32(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }
}

namespace Microsoft.UI
{
    public struct WindowId
    {
        public ulong Value;
    }

    public static class Win32Interop
    {
        public static WindowId GetWindowIdFromWindow(IntPtr hwnd) => new() { Value = (ulong)hwnd };
    }
}

namespace Microsoft.UI.Xaml
{
    public class Window
    {
        private static readonly List<Window> s_windows = new();

        public Window()
        {
            lock (s_windows)
            {
                s_windows.Add(this);
                Handle = s_windows.Count;
            }
        }

        internal IntPtr Handle { get; }
        public Windowing.AppWindow AppWindow { get; } = new();

        internal static Window FromHandle(IntPtr hwnd)
        {
            lock (s_windows) return s_windows[(int)hwnd - 1];
        }
    }
}

namespace Microsoft.UI.Windowing
{
    public class AppWindow
    {
        public Windows.Graphics.SizeInt32 Size { get; private set; }
        public Windows.Graphics.PointInt32 Position { get; private set; }

        public static AppWindow GetFromWindowId(WindowId windowId) => Xaml.Window.FromHandle((IntPtr)windowId.Value).AppWindow;

        public void Resize(Windows.Graphics.SizeInt32 size) => Size = size;

        public void Move(Windows.Graphics.PointInt32 position) => Position = position;
    }

    public enum DisplayAreaFallback
    {
        Primary
    }

    public class DisplayArea
    {
        // The one display this stand-in has; its work area leaves room for a 40-pixel taskbar.
        public static DisplayArea Primary { get; } = new();

        public Windows.Graphics.RectInt32 WorkArea { get; } = new(0, 0, 1920, 1040);

        public static DisplayArea GetFromWindowId(WindowId windowId, DisplayAreaFallback displayAreaFallback) => Primary;
    }
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        public static IntPtr GetWindowHandle(object target) => ((Microsoft.UI.Xaml.Window)target).Handle;
    }
}
