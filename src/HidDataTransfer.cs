/*
 * Opens a HID device read-write, turns incoming report 0x02 replies into mode, flag or
 * write-status events, and sends zero-padded output reports. Sending does nothing until a
 * connection succeeds, and Disconnect unhooks the listener and releases the device.
 */
using Windows.Devices.HumanInterfaceDevice;
using Windows.Storage.Streams;

namespace ConfiguratorMR2;

public class HidDataTransfer
{
    private HidDevice? _device;
    public bool IsConnected { get; private set; }
    public string? DeviceId { get; private set; }

    public async Task<bool> ConnectAsync(string deviceId)
    {
        try
        {
            _device = await HidDevice.FromIdAsync(deviceId,Windows.Storage.FileAccessMode.ReadWrite);
           
            // Only a non-null device hooks up the listener and marks the connection; otherwise the
            // method returns false.
            if (_device != null)
            {
                _device.InputReportReceived += Device_InputReportReceived;
                DeviceId = deviceId;
                IsConnected = true;
                return true;
            }
        }
        catch (Exception ex)
        {
            
        }
        return false;
    }

    public void Disconnect()
    {
        if (_device != null)
        {
            _device.InputReportReceived -= Device_InputReportReceived;
            _device.Dispose();
            _device = null;
            DeviceId = null;
            IsConnected = false;
        }
    }
    public event Action<byte> ModeByteReceived = delegate { };
    public event Action<byte> ModeFlagsReceived = delegate { };
    public event Action<bool> SectorWriteStatusReceived = delegate { };
    private void Device_InputReportReceived(HidDevice sender, HidInputReportReceivedEventArgs args)
    {
        var report = args.Report;
        if (report.Id != 0x02) return;

        var buffer = new byte[report.Data.Length];
        using (var reader = DataReader.FromBuffer(report.Data))
        {
            reader.ReadBytes(buffer);
        }

        // Byte 1 picks the reply kind and byte 2 holds its value; flag replies need at least four
        // bytes, the other two kinds need three.
        if (buffer.Length > 2 && buffer[1] == 0x01)
        {
            ModeByteReceived?.Invoke(buffer[2]);
        }
        if (buffer.Length >= 4 && buffer[1] == 0x02)
        {
            // Flags byte alınır, sürekli dinlenir
            ModeFlagsReceived?.Invoke(buffer[2]);
        }
        if (buffer.Length >= 3 && buffer[1] == 0x03)
        {//write result
            // A reply whose bytes 1 and 2 are 03 and 01 reports success; any other byte 2 reports
            // failure.
            SectorWriteStatusReceived?.Invoke(buffer[2] == 1);
        }
    }

    public async Task SendDataAsync(byte[] data, byte reportId = 0x02)
    {
       
        try
        {
            if (_device == null)
                return;
            var report = _device.CreateOutputReport(reportId);
            // Byte 0 carries the report id and data fills from byte 1, so with capacity 65 a
            // 100-byte payload is cut to 64 bytes and a 10-byte one leaves the rest zero.
            var buffer = new byte[report.Data.Capacity]; // Full HID output report size
            buffer[0] = reportId;
            Array.Copy(data, 0, buffer, 1, Math.Min(data.Length, buffer.Length - 1));

            using (var writer = new DataWriter())
            {
                writer.WriteBytes(buffer);
                report.Data = writer.DetachBuffer();
                await _device.SendOutputReportAsync(report);
            }
        }
        catch (Exception ex)
        {
            throw;
        }
    }
}
