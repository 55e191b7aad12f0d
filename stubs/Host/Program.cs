/*
 * Starts the desktop host stand-in, prints the window's size and place and the screen, then does
 * one command a line from standard input until quit or the end of input.
 */
using Host;

var host = new DesktopHost();
Console.WriteLine($"window {host.AppWindow.Size.Width}x{host.AppWindow.Size.Height} at {host.AppWindow.Position.X},{host.AppWindow.Position.Y}");
var screen = host.Screen();
Console.Write(screen);
string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    if (line.Trim() == "") continue;
    Console.WriteLine($"> {line}");
    Console.Write(screen = host.Do(line.Trim()));
}
// The reader's absence is noticed about once a second: give the page that long before ending.
Thread.Sleep(1500);
var last = host.Screen();
if (last != screen)
    Console.Write("> (a moment later)\n" + last);
