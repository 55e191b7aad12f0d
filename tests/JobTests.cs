/*
 * Each job of the configurator, run as the desktop host starts the app: through MainPage's own
 * controls and the stand-in MR2 reader.
 */
using ConfiguratorMR2;
using Host;
using Windows.Devices.HumanInterfaceDevice;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConfiguratorMR2.Tests;

/// <summary>
/// Each test builds a new host, which attaches its reader and starts the app. The main loop and the
/// list of attached readers are static and shared. For that reason the assembly attribute runs the
/// tests one at a time, and Dispose detaches the reader.
/// </summary>
public class JobTests : IDisposable
{
    private readonly DesktopHost _host = new();

    public void Dispose() => _host.Reader.Detach();

    /// <summary>
    /// Screens end in a newline, so the split lines end with an empty string.
    /// </summary>
    private string[] Do(string command) => _host.Do(command).Split('\n');

    private string[] Screen() => _host.Screen().Split('\n');

    private string[] Connect()
    {
        Do("pick 0");
        return Do("click Connect");
    }

    // Fills the hidden block panel and presses its button from code; answers the panel's status.
    private string WriteBlock(string block, string data)
    {
        // Do's commands only reach visible views, so the hidden panel's entries are set directly
        // on the main loop. The lambda returns 0 because Invoke needs a result.
        DesktopHost.Loop.Invoke(() =>
        {
            _host.Page.FindByName<Entry>("BlockEntry").Text = block;
            _host.Page.FindByName<Entry>("SectorDataEntry").Text = data;
            ((IButtonController)_host.Page.FindByName<StackLayout>("SectorPanel").OfType<Button>().Single()).SendClicked();
            return 0;
        });
        // Screen waits until the reader's reply has been handled, so the label read next shows
        // this write's result.
        _host.Screen();
        return DesktopHost.Loop.Invoke(() => _host.Page.FindByName<Label>("SectorStatusLabel").Text);
    }

    [Fact]
    public void Start_SizesAndCentresTheWindowAroundMainPage()
    {
        // The work area is 1920 by 1040, so a 400 by 820 window is centred at ((1920-400)/2,
        // (1040-820)/2) = (760, 110).
        Assert.Equal((400, 820), (_host.AppWindow.Size.Width, _host.AppWindow.Size.Height));
        Assert.Equal((760, 110), (_host.AppWindow.Position.X, _host.AppWindow.Position.Y));
        Assert.IsType<MainPage>(((Shell)_host.Window.Page!).CurrentPage);
    }

    [Fact]
    public void ListReaders_ListsTheAttachedReader()
    {
        Assert.Contains("picker 'Select a Reader' [Garlatix reader MR2] selected: none", Screen());
    }

    [Fact]
    public void ListReaders_LeavesOutOtherVendorsAndASecondReader()
    {
        // Both readers keep the default usage page and ID, so they fit the HID selector. Something
        // other than the selector must keep them out of the list.
        var foreign = new Mr2Reader(@"\\?\HID#VID_1234&PID_0001#1");
        var second = new Mr2Reader(@"\\?\HID#VID_0483&PID_5750#2");
        _host.Reader.Detach();
        foreign.Attach();
        // Only the foreign reader is attached at this point.
        Assert.Contains("picker 'No Readers Available' [] selected: none", Screen());

        _host.Reader.Attach();
        second.Attach();
        Assert.Contains("picker 'Select a Reader' [Garlatix reader MR2] selected: none", Screen());
        Connect();
        Do("click Current mode");
        foreign.Detach();
        second.Detach();
        // The Current mode request went only to the host's reader, as a single report.
        Assert.Single(_host.Reader.Received);
        Assert.Empty(second.Received);
    }

    [Fact]
    public void FollowPlugging_ReloadsTheListWhenTheReaderComesOrGoes()
    {
        // Plugging runs on the main loop. The test expects the list to be rebuilt by the time Do
        // returns its screen.
        Assert.Contains("picker 'No Readers Available' [] selected: none", Do("unplug"));
        Assert.Contains("picker 'Select a Reader' [Garlatix reader MR2] selected: none", Do("plug"));
    }

    [Fact]
    public void PickReader_ShowsItAndEnablesConnect()
    {
        var screen = Do("pick 0");
        Assert.Contains("Selected: Garlatix reader MR2", screen);
        // Text adds " disabled" to a disabled button, so this exact line shows Connect is enabled.
        Assert.Contains("button [Connect]", screen);
    }

    [Fact]
    public void ConnectButton_ConnectsThenDisconnects()
    {
        var screen = Connect();
        Assert.Contains("Connected", screen);
        Assert.Contains("button [Disconnect]", screen);
        screen = Do("click Disconnect");
        Assert.Contains("The device is disconnected", screen);
        Assert.Contains("button [Connect]", screen);
    }

    [Fact]
    public void ConnectButton_ReportsAReaderThatCannotBeOpened()
    {
        Do("pick 0");
        // The picked reader is no longer attached, so FromIdAsync answers null when Connect is
        // clicked.
        Do("unplug");
        var screen = Do("click Connect");
        Assert.Contains("No Garlatix reader found", screen);
        Assert.Contains("button [Connect]", screen);
    }

    [Fact]
    public void LostReader_IsDisconnectedWithinAboutASecond()
    {
        // Unplugging sends nothing to the app, so the loss is only noticed about once a second.
        // The loop below polls up to 30 times at 100 ms, which gives it three seconds.
        Connect();
        Do("unplug");
        var screen = Screen();
        for (var i = 0; i < 30 && !screen.Contains("The device is disconnected"); i++)
        {
            Thread.Sleep(100);
            screen = Screen();
        }
        Assert.Contains("The device is disconnected", screen);
        Assert.Contains("button [Connect]", screen);
    }

    [Fact]
    public void ModeCheckboxes_OffClearsTheOptionsAndAnOptionClearsOff()
    {
        Do("check 26BIT");
        Do("check DOT");
        var screen = Do("check OFF");
        Assert.Contains("[x] OFF", screen);
        // There are nine boxes in all: OFF checked and eight cleared, including 26BIT and DOT.
        Assert.Equal(8, screen.Count(line => line.StartsWith("[ ]")));
        screen = Do("check TAB");
        Assert.Contains("[ ] OFF", screen);
        Assert.Contains("[x] TAB", screen);
    }

    [Fact]
    public void SetMode_SendsTheCheckedFlags()
    {
        Connect();
        Do("check 26BIT");
        Do("check ENTER");
        // If each box is one bit, 0x05 below (26BIT and COMA) and 0x21 here share only 0x01. That
        // makes 26BIT 0x01 and ENTER 0x20.
        Assert.Contains("Sent: 0x0021", Do("click Set mode"));
        // The report is laid out as report ID 0x02, command 1 (set mode), then the flags as 0x21
        // 0x00. The reader keeps only byte 2 as its mode.
        Assert.Equal(new byte[] { 0x02, 1, 0x21, 0x00, 0 }, _host.Reader.Received.Last()[..5]);
        Assert.Equal(0x21, _host.Reader.Mode);
    }

    [Fact]
    public void CurrentMode_ShowsTheReadersFlags()
    {
        Connect();
        Do("check 26BIT");
        Do("check ENTER");
        Do("click Set mode");
        Do("uncheck 26BIT");
        Do("uncheck ENTER");
        // The boxes were cleared first, so any ticks shown after the read come from the reader's
        // reply.
        var screen = Do("click Current mode");
        Assert.Contains("Read: 0x21", screen);
        Assert.Contains("[x] 26BIT", screen);
        Assert.Contains("[x] ENTER", screen);
        // Command 2 reads the mode, and byte 2 stays zero.
        Assert.Equal(new byte[] { 0x02, 2, 0 }, _host.Reader.Received.Last()[..3]);
    }

    [Fact]
    public void ModeNotice_SetsTheCheckboxes()
    {
        Connect();
        _host.Reader.SendInputReport(new byte[] { 0x02, 0x01, 0x05 });
        var screen = Screen();
        Assert.Contains("[x] 26BIT", screen);
        Assert.Contains("[x] COMA", screen);
        Assert.Equal(7, screen.Count(line => line.StartsWith("[ ]")));
    }

    [Fact]
    public void WriteBlock_StoresTheBytesOnTheCard()
    {
        Connect();
        Assert.Equal("Sector write successful!", WriteBlock("5", "00 11 22 33 44 55 66 77 88 99 AA BB CC DD EE FF"));
        Assert.Equal(Convert.FromHexString("00112233445566778899AABBCCDDEEFF"), _host.Reader.Blocks[5]);
    }

    [Fact]
    public void WriteBlock_RefusesBadInputAndTheManufacturerBlock()
    {
        Connect();
        var data = "01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F 10";
        // Block 64 is above 63, "x" is not a number, "01 02" is two bytes and "ZZ" is not hex.
        // None of these reaches the reader as a command-3 report.
        Assert.Equal("Invalid block number!", WriteBlock("64", data));
        Assert.Equal("Invalid block number!", WriteBlock("x", data));
        Assert.Equal("Data must be 16 bytes!", WriteBlock("4", "01 02"));
        Assert.Equal("Invalid HEX format!", WriteBlock("4", data.Replace("0A", "ZZ")));
        Assert.DoesNotContain(_host.Reader.Received, report => report[1] == 3);
        // Block 0 is sent, but the reader refuses it and leaves reply byte 2 at zero. The app
        // reports a failure, and the block stays zeroed.
        Assert.Equal("Error writing sector!", WriteBlock("0", data));
        Assert.Equal(new byte[16], _host.Reader.Blocks[0]);
    }

    [Fact]
    public void NotConnected_AnswersNoConnectionAndSendsNothing()
    {
        // Without a connection, neither button nor the block panel sends anything.
        Assert.Contains("No connection", Do("click Current mode"));
        Assert.Contains("No connection", Do("click Set mode"));
        Assert.Equal("No connection", WriteBlock("5", "00 11 22 33 44 55 66 77 88 99 AA BB CC DD EE FF"));
        Assert.Empty(_host.Reader.Received);
    }
}
