/*
 * HidDataTransfer against the stand-in reader: which input reports it turns into events, and how
 * it sizes output reports.
 */
using Windows.Devices.HumanInterfaceDevice;
using Xunit;

namespace ConfiguratorMR2.Tests;

public class HidDataTransferTests : IDisposable
{
    /// <summary>
    /// Both usage arguments keep their defaults, so this reader fits the selector built by
    /// GetDeviceSelector.
    /// </summary>
    private readonly Mr2Reader _reader = new(@"\\?\HID#VID_0483&PID_5750#3");
    private readonly HidDataTransfer _hid = new();

    /// <summary>
    /// Each test gets its own attached reader and an open connection. Dispose disconnects before
    /// detaching.
    /// </summary>
    public HidDataTransferTests()
    {
        _reader.Attach();
        Assert.True(_hid.ConnectAsync(_reader.Id).Result);
    }

    public void Dispose()
    {
        _hid.Disconnect();
        _reader.Detach();
    }

    [Fact]
    public void IgnoresReportsOfAnotherIdAndShortFlagReports()
    {
        var flags = new List<byte>();
        _hid.ModeFlagsReceived += flags.Add;
        // Only the third report gets through. The first has report ID 0x01, and the second is
        // three bytes long against the third's four. The flag passed on is byte 2.
        _reader.SendInputReport(new byte[] { 0x01, 0x02, 0x11, 0x00 });
        _reader.SendInputReport(new byte[] { 0x02, 0x02, 0x22 });
        _reader.SendInputReport(new byte[] { 0x02, 0x02, 0x33, 0x00 });
        // Replies are raised on other threads, so the assertion waits for Replying to fall to zero
        // before it reads flags.
        while (_reader.Replying)
            Thread.Sleep(10);
        Assert.Equal(new byte[] { 0x33 }, flags);
    }

    [Fact]
    public async Task PadsOrCutsOutputReportsToTheirCapacity()
    {
        // Each report is 65 bytes, the reader's ReportLength: the ID 0x02 followed by 64 data
        // bytes. A 100-byte payload is cut to 64 bytes, and a one-byte payload is padded with 63
        // zeros.
        await _hid.SendDataAsync(Enumerable.Repeat((byte)0xAA, 100).ToArray());
        Assert.Equal(new byte[] { 0x02 }.Concat(Enumerable.Repeat((byte)0xAA, 64)), _reader.Received[0]);
        await _hid.SendDataAsync(new byte[] { 0xAA });
        Assert.Equal(new byte[] { 0x02, 0xAA }.Concat(new byte[63]), _reader.Received[1]);
    }
}
