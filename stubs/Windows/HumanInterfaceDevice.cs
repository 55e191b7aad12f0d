/*
 * Stand-in for Windows.Devices.HumanInterfaceDevice: builds the HID selector, opens an attached
 * device by ID, carries output reports to it (failing once it is unplugged) and raises its replies
 * as input reports.
 */
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Devices.HumanInterfaceDevice;

public sealed class HidDevice : IDisposable
{
    private readonly Mr2Reader _reader;

    private HidDevice(Mr2Reader reader)
    {
        _reader = reader;
        _reader.Replied += Reader_Replied;
    }

    public event TypedEventHandler<HidDevice, HidInputReportReceivedEventArgs>? InputReportReceived;

    public static string GetDeviceSelector(ushort usagePage, ushort usageId) =>
        $"System.DeviceInterface.Hid.UsagePage:={usagePage} AND System.DeviceInterface.Hid.UsageId:={usageId}";

    // Like Windows, answers null when no attached device has that ID.
    public static Task<HidDevice?> FromIdAsync(string deviceId, FileAccessMode accessMode)
    {
        Mr2Reader? reader;
        lock (Mr2Reader.Attached) reader = Mr2Reader.Attached.FirstOrDefault(d => d.Id == deviceId);
        return Task.FromResult(reader == null ? null : new HidDevice(reader));
    }

    /// <summary>
    /// The stub ignores reportId and makes a zeroed 65-byte buffer, where Windows sizes the report
    /// from the device's descriptor and keeps its Id.
    /// </summary>
    public HidOutputReport CreateOutputReport(ushort reportId) =>
        new(new Storage.Streams.Buffer(new byte[Mr2Reader.ReportLength]));

    public Task<uint> SendOutputReportAsync(HidOutputReport report)
    {
        lock (Mr2Reader.Attached)
            if (!Mr2Reader.Attached.Contains(_reader)) throw new IOException("The device is not connected.");
        var bytes = ((Storage.Streams.Buffer)report.Data).Bytes;
        _reader.Receive(bytes);
        return Task.FromResult((uint)bytes.Length);
    }

    private void Reader_Replied(byte[] reply) =>
        InputReportReceived?.Invoke(this, new HidInputReportReceivedEventArgs(new HidInputReport(reply[0], new Storage.Streams.Buffer(reply))));

    /// <summary>
    /// The stub only drops the reply subscription, where Windows' Dispose also closes the device.
    /// </summary>
    public void Dispose()
    {
        _reader.Replied -= Reader_Replied;
    }
}

public sealed class HidInputReportReceivedEventArgs
{
    internal HidInputReportReceivedEventArgs(HidInputReport report)
    {
        Report = report;
    }

    public HidInputReport Report { get; }
}

public sealed class HidInputReport
{
    internal HidInputReport(ushort id, IBuffer data)
    {
        Id = id;
        Data = data;
    }

    public ushort Id { get; }
    public IBuffer Data { get; }
}

public sealed class HidOutputReport
{
    internal HidOutputReport(IBuffer data)
    {
        Data = data;
    }

    public IBuffer Data { get; set; }
}
