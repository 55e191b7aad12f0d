/*
 * Stand-in for the MR2 reader itself, a device plugged into this machine. It answers output report
 * 0x02 as the reader does: command 1 sets the mode, 2 reads it, 3 writes a 16-byte block (block 0
 * and blocks above 63 are refused). Replies are 65-byte input reports raised on another thread
 * after the send returns. Attach and Detach plug it in and out; its mode, blocks and received
 * reports are open to tests, which can also have it send any input report.
 */
namespace Windows.Devices.HumanInterfaceDevice;

public class Mr2Reader
{
    public const int ReportLength = 65;

    internal static readonly List<Mr2Reader> Attached = new();
    internal static event Action<Mr2Reader, bool>? Plugged;

    public Mr2Reader(string id, ushort usagePage = 0xFF00, ushort usageId = 0x01)
    {
        Id = id;
        UsagePage = usagePage;
        UsageId = usageId;
    }

    public string Id { get; }
    public ushort UsagePage { get; }
    public ushort UsageId { get; }
    public byte Mode { get; private set; }
    public byte[][] Blocks { get; } = Enumerable.Range(0, 64).Select(_ => new byte[16]).ToArray();
    public List<byte[]> Received { get; } = new();

    internal event Action<byte[]>? Replied;

    private int _replying;

    // True while a reply is on its way to the app.
    public bool Replying => Volatile.Read(ref _replying) > 0;

    public void Attach()
    {
        lock (Attached) Attached.Add(this);
        Plugged?.Invoke(this, true);
    }

    public void Detach()
    {
        lock (Attached) Attached.Remove(this);
        Plugged?.Invoke(this, false);
    }

    internal static Mr2Reader[] Matching(string selector)
    {
        lock (Attached) return Attached.Where(d => d.Matches(selector)).ToArray();
    }

    internal bool Matches(string selector) => HidDevice.GetDeviceSelector(UsagePage, UsageId) == selector;

    internal void Receive(byte[] report)
    {
        Received.Add(report);
        if (report[0] != 0x02) return;

        var reply = new byte[ReportLength];
        reply[0] = 0x02;
        reply[1] = report[1];
        switch (report[1])
        {
            case 1:
                Mode = report[2];
                reply[2] = Mode;
                break;
            case 2:
                reply[2] = Mode;
                break;
            case 3:
                var block = report[2];
                if (block >= 1 && block <= 63)
                {
                    Array.Copy(report, 3, Blocks[block], 0, 16);
                    reply[2] = 0x01;
                }
                break;
            default:
                return;
        }
        SendInputReport(reply);
    }

    // Raises an input report from the reader on another thread, as Windows does.
    public void SendInputReport(byte[] report)
    {
        Interlocked.Increment(ref _replying);
        Task.Run(() =>
        {
            Replied?.Invoke(report);
            Interlocked.Decrement(ref _replying);
        });
    }
}
