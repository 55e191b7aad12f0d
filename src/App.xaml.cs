/*
 * Builds the single app window around the shell and, once its WinUI platform window exists, sizes
 * it to 400 by 820 pixels and centres it in the display work area.
 */
namespace ConfiguratorMR2
{
    public partial class App : Microsoft.Maui.Controls.Application
    {
        public App()
        {
            InitializeComponent();
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            var window = new Window(new AppShell());
            // The native WinUI window can only be reached after the handler is attached, so sizing
            // waits for this event instead of running during construction.
            window.HandlerChanged += (s, e) =>
            {
                if (window.Handler?.PlatformView is Microsoft.UI.Xaml.Window nativeWindow)
                {
                    var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(nativeWindow);
                    var id = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
                    var appWin = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(id);
                    
                    int windowWidth = 400;
                    int windowHeight = 820;
                    appWin.Resize(new Windows.Graphics.SizeInt32(windowWidth, windowHeight));

                    var display = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary);
                    int screenWidth = display.WorkArea.Width;
                    int screenHeight = display.WorkArea.Height;
                    // Centres by halving the spare space from the work area's corner: a 1920×1040 work
                    // area at 0,0 gives (1920-400)/2 = 760 and (1040-820)/2 = 110.
                    int moveX = display.WorkArea.X + (screenWidth - windowWidth) / 2;
                    int moveY = display.WorkArea.Y + (screenHeight - windowHeight) / 2;
                    appWin.Move(new Windows.Graphics.PointInt32(moveX, moveY));
                }
            };

            return window;
        }
    }
}
