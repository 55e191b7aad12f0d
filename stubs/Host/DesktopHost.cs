/*
 * Stand-in for the Windows desktop host and its screen. It plugs in one stand-in reader, starts
 * the app through MauiProgram on the main loop, gives App's window a handler over a WinUI window
 * stand-in (so App sizes it), shows the shell's page, and then does typed commands on the page's
 * controls and prints the page as text, one view a line.
 */
using ConfiguratorMR2;
using Microsoft.Maui.Handlers;
using Windows.Devices.HumanInterfaceDevice;

namespace Host;

public class DesktopHost
{
    // A process has one UI thread, so every host in it shares one main loop.
    public static readonly MainLoop Loop = new();

    static DesktopHost()
    {
        DispatcherProvider.SetCurrent(Loop);
        Stubs.MainThread.Context = Loop;
    }

    public DesktopHost()
    {
        Reader.Attach();
        Loop.Invoke(() =>
        {
            var mauiApp = MauiProgram.CreateMauiApp();
            var context = new MauiContext(mauiApp.Services);
            var app = mauiApp.Services.GetRequiredService<IApplication>();
            Window = (Window)app.CreateWindow(new ActivationState(context));
            var handler = new NativeWindowHandler();
            handler.SetMauiContext(context);
            Window.Handler = handler;
            // The shell's current content makes its page when shown, as on Windows.
            var shell = (Shell)Window.Page!;
            Page = (MainPage)((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
            ((IPageController)Page).SendAppearing();
            return Page;
        });
    }

    public Mr2Reader Reader { get; } = new(@"\\?\HID#VID_0483&PID_5750#7&2a4f1c3&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}");
    public Window Window { get; private set; } = null!;
    public MainPage Page { get; private set; } = null!;

    public Microsoft.UI.Windowing.AppWindow AppWindow => ((Microsoft.UI.Xaml.Window)Window.Handler!.PlatformView!).AppWindow;

    // Does one command on the main loop and, once the reader's replies are handled, returns the
    // screen, after the command's complaint if it had one.
    public string Do(string line)
    {
        var words = line.Split(' ', 2);
        var text = words.Length > 1 ? words[1] : "";
        return Loop.Invoke(() => Command(words[0], text)) + Screen();
    }

    private string Command(string verb, string text)
    {
        var views = Views(Page, false).Where(v => !v.Hidden).Select(v => v.View).ToList();
        switch (verb)
        {
            case "pick":
                if (!int.TryParse(text, out var index)) return $"no item '{text}'\n";
                views.OfType<Picker>().First().SelectedIndex = index;
                return "";
            case "click":
                var button = views.OfType<Button>().FirstOrDefault(b => b.Text == text);
                if (button == null || !button.IsEnabled) return $"no enabled button '{text}'\n";
                ((IButtonController)button).SendClicked();
                return "";
            case "check":
            case "uncheck":
                var box = views.OfType<CheckBox>().FirstOrDefault(c => LabelOf(c)?.Text == text);
                if (box == null) return $"no checkbox '{text}'\n";
                box.IsChecked = verb == "check";
                return "";
            case "type":
                var parts = text.Split(' ', 2);
                var entry = views.OfType<Entry>().FirstOrDefault(e => e.StyleId == parts[0]);
                if (entry == null) return $"no entry '{parts[0]}'\n";
                entry.Text = parts.Length > 1 ? parts[1] : "";
                return "";
            case "plug":
                Reader.Attach();
                return "";
            case "unplug":
                Reader.Detach();
                return "";
            default:
                return $"unknown command '{verb}'\n";
        }
    }

    // The page as text, once the reader's replies have reached the main loop.
    public string Screen()
    {
        while (Reader.Replying)
            Thread.Sleep(10);
        return Loop.Invoke(Text);
    }

    private string Text()
    {
        var lines = new List<string>();
        foreach (var (view, hidden) in Views(Page, false))
        {
            var line = view switch
            {
                Label label when label.Parent is Layout layout && layout.IndexOf(label) > 0 && layout[layout.IndexOf(label) - 1] is CheckBox => null,
                Label label => label.Text,
                Picker picker => $"picker '{picker.Title}' [{string.Join(", ", picker.Items)}] selected: {picker.SelectedItem ?? "none"}",
                Button button => $"button [{button.Text}]" + (button.IsEnabled ? "" : " disabled"),
                CheckBox box => (box.IsChecked ? "[x] " : "[ ] ") + LabelOf(box)?.Text,
                Entry entry => $"entry {entry.StyleId}: {entry.Text}",
                _ => null
            };
            if (line != null)
                lines.Add(hidden ? "(hidden) " + line : line);
        }
        return string.Join("\n", lines) + "\n";
    }

    private static Label? LabelOf(CheckBox box) =>
        box.Parent is Layout layout && layout.IndexOf(box) + 1 < layout.Count ? layout[layout.IndexOf(box) + 1] as Label : null;

    // Every view under element in page order, with whether it or a parent is hidden.
    private static IEnumerable<(View View, bool Hidden)> Views(Element element, bool hidden)
    {
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<View>())
        {
            var childHidden = hidden || !child.IsVisible;
            yield return (child, childHidden);
            foreach (var view in Views(child, childHidden))
                yield return view;
        }
    }

    // Gives App's window its native WinUI window, as the Windows window handler does.
    private class NativeWindowHandler : ElementHandler<IWindow, Microsoft.UI.Xaml.Window>
    {
        public NativeWindowHandler() : base(new PropertyMapper<IWindow>())
        {
        }

        protected override Microsoft.UI.Xaml.Window CreatePlatformElement() => new();
    }
}
