/*
 * Finds the attached reader, connects to it through an HidDataTransfer instance, and maps a row of
 * nine checkboxes to one option byte. LoadReaders fills Readers and deviceIds from a HID selector
 * filtered by vendor ID. Picking a name stores its device ID, and the connect button uses that ID
 * to connect, or disconnects when already connected. The mode buttons send one-byte or three-byte
 * command packets, and a block write sends an 18-byte packet. Replies arrive as events from the
 * hid object and are posted to the main thread, where _updatingFromDevice keeps the checkbox
 * handler from reacting to changes made by code.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;

namespace ConfiguratorMR2;

public partial class MainPage : ContentPage
{
    private HidDataTransfer hid;
    /// <summary>
    /// Readers is the picker's ItemsSource, so Clear and Add in LoadReaders update the picker
    /// directly.
    /// </summary>
    public ObservableCollection<string> Readers { get; set; } = new();
    /// <summary>
    /// Matched as four uppercase hex digits against the "VID_" part of device IDs; usagePage and
    /// usageId build the HID device selector in LoadReaders.
    /// </summary>
    public ushort vendorId = 0x0483;
    public ushort usagePage = 0xFF00;
    public ushort usageId = 0x01;

    /// <summary>
    /// Maps the display name shown in the picker to the device ID passed to ConnectAsync; names are
    /// the keys, so each name appears once.
    /// </summary>
    private Dictionary<string, string> deviceIds = new();

    /// <summary>
    /// True while code sets checkboxes, so CheckBox_CheckedChanged returns at once instead of
    /// reacting to its own changes.
    /// </summary>
    private bool _updatingFromDevice = false;
    private byte _currentModeByte = 0;
    /// <summary>
    /// Only ConnectButton_Clicked changes it; the read, write and block handlers check it before
    /// sending anything.
    /// </summary>
    private bool _isConnected = false;

    private string _selectedDeviceId;

    private DeviceWatcher _watcher;
   

    public MainPage()
    {
        InitializeComponent();
        ReaderLabel.IsVisible = false;
        SectorPanel.IsVisible = false;

        ReaderPicker.ItemsSource = Readers;
        ReaderPicker.SelectedIndexChanged += ReaderPicker_SelectedIndexChanged;

        hid = new HidDataTransfer();

        // LoadReaders is async void, so the constructor does not wait for the device search; the
        // picker fills in when FindAllAsync completes.
        LoadReaders();
        hid.ModeByteReceived += UpdateModeByteFromDevice;
        hid.ModeFlagsReceived += UpdateFlagsFromDevice;
        hid.SectorWriteStatusReceived += UpdateSectorStatus;

        
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Started on a thread-pool task and not awaited, so OnAppearing goes on to
        // StartDeviceWatcher at once.
        _ = Task.Run(async () => await MonitorDeviceAsync());

        StartDeviceWatcher();

        
    }
    

    // Event: when selecting an item from the List
    private void ReaderPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        // SelectedIndex is -1 when the selection is cleared, which would make the Items lookup
        // fail.
        if (sender is not Picker picker || picker.SelectedIndex < 0)
            return;

        string selectedName = picker.Items[picker.SelectedIndex];
        // A name missing from deviceIds leaves _selectedDeviceId as it was.
        if (deviceIds.TryGetValue(selectedName, out var id))
        {
            _selectedDeviceId = id;
        }

        StatusLabel.Text = $"Selected: {selectedName}";
        ConnectButton.IsEnabled = true;
    }

    // Event when clicking connect 
    private async void ConnectButton_Clicked(object sender, EventArgs e)
    {
        // Disabled for the whole await so a second click cannot start another connect; every path
        // enables it again.
        ConnectButton.IsEnabled = false;

        if (_isConnected)
        {
            hid.Disconnect();
            _isConnected = false;
            StatusLabel.Text = "The device is disconnected";
            ConnectButton.Text = "Connect";
            ConnectButton.IsEnabled = true;
            return;
        }

        // With no selected ID, ok stays false and the status reports no reader without calling
        // ConnectAsync.
        bool ok = false;
        if (!string.IsNullOrEmpty(_selectedDeviceId))
        {
            ok = await hid.ConnectAsync(_selectedDeviceId);
        }

        _isConnected = ok;
        StatusLabel.Text = ok ? "Connected" : "No Garlatix reader found";
        ConnectButton.Text = ok ? "Disconnect" : "Connect";
        ConnectButton.IsEnabled = true;
    }

    // Event when changing the checkmark row
    private void CheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        if (_updatingFromDevice) return; // ignore changes made by code update

        var cb = sender as CheckBox;
        // OFF clears all eight options; setting the flag around these changes stops each one from
        // re-entering this handler.
        if (cb == chkOff && chkOff.IsChecked)
        {
            _updatingFromDevice = true;
            chk26Bit.IsChecked = false;
            chkDot.IsChecked = false;
            chkComa.IsChecked = false;
            chkTab.IsChecked = false;
            chk2Hex2Dec.IsChecked = false;
            chkEnter.IsChecked = false;
            chkKeyRight.IsChecked = false;
            chkRevers.IsChecked = false;
            _updatingFromDevice = false;
        }
        // Checking any other option unchecks OFF, so the user cannot leave OFF and an option
        // checked together.
        if (cb != chkOff && cb.IsChecked)
        {
            _updatingFromDevice = true;
            chkOff.IsChecked = false;
            _updatingFromDevice = false;
        }
    }

    //----------------------------------------------------------------------------
    // Event when pressing the Read button
    private async void OnReadClicked(object sender, EventArgs e)
    {
        if (!_isConnected)
        {
            StatusLabel.Text = "No connection";
            return;
        }
        // Command byte 2 asks for the current mode; the checkboxes only change when the hid object
        // raises one of its mode events.
        byte[] dataToSend = { 2 }; // READ COMMAND
        try
        {
            await hid.SendDataAsync(dataToSend, 2);
            StatusLabel.Text = "Reading requested...";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Sending error: {ex.Message}";
        }
    }

    // Event when pressing the Record button
    private async void OnWriteClicked(object sender, EventArgs e)
    {
        if (!_isConnected)
        {
            StatusLabel.Text = "No connection";
            return;
        }

        // Same bit order as the update handlers: bit 0 is 26BIT through bit 7 REVERS. Example:
        // 26BIT and ENTER give 0x0001 | 0x0020 = 0x0021.
        ushort flags = 0;

        if (chk26Bit.IsChecked) flags |= (1 << 0);
        if (chkDot.IsChecked) flags |= (1 << 1);
        if (chkComa.IsChecked) flags |= (1 << 2);
        if (chkTab.IsChecked) flags |= (1 << 3);
        if (chk2Hex2Dec.IsChecked) flags |= (1 << 4);
        if (chkEnter.IsChecked) flags |= (1 << 5);
        if (chkKeyRight.IsChecked) flags |= (1 << 6);
        if (chkRevers.IsChecked) flags |= (1 << 7);
        // OFF wins over any checked option and sends 0x0000.
        if (chkOff.IsChecked) flags = 0;

        // Command byte 1, then the flags low byte first; only bits 0-7 are ever set, so the last
        // byte is always 0.
        byte[] dataToSend = new byte[3];
        dataToSend[0] = 1;
        dataToSend[1] = (byte)(flags & 0xFF);        // младший байт
        dataToSend[2] = (byte)((flags >> 8) & 0xFF); // старший байт

        try
        {
            await hid.SendDataAsync(dataToSend, 2);
            StatusLabel.Text = $"Sent: 0x{flags:X4}";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Sending error: {ex.Message}";
        }
    }

    public event Action<byte> ModeByteReceived = delegate { };
    public event Action<byte> ModeFlagsReceived = delegate { };
    public event Action<bool> SectorWriteStatusReceived = delegate { };

    //---------------------------------------------------------------------------

    // Event when pressing the Sector Recording button

    private async void OnWriteSectorClicked(object sender, EventArgs e)
    {
        if (!_isConnected)
        {
            SectorStatusLabel.Text = "No connection";
            return;
        }

        // Checking sector number (only 0-63 for Mifare)
        if (!int.TryParse(BlockEntry.Text, out var blockNo) || blockNo < 0 || blockNo > 63)
        {
            SectorStatusLabel.Text = "Invalid block number!";
            return;
        }

        // Checking the data format (16 bytes in HEX)
        var dataString = SectorDataEntry.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (dataString.Length != 16)
        {
            SectorStatusLabel.Text = "Data must be 16 bytes!";
            return;
        }

        var byteData = new byte[16];
        try
        {
            for (int i = 0; i < 16; i++)
                byteData[i] = Convert.ToByte(dataString[i], 16);
        }
        catch
        {
            SectorStatusLabel.Text = "Invalid HEX format!";
            return;
        }

        // WRITE_BLOCK: 3											
        var packet = new byte[1 + 1 + 16];
        packet[0] = 3;
        packet[1] = (byte)blockNo;
        Array.Copy(byteData, 0, packet, 2, 16);

        try
        {
            await hid.SendDataAsync(packet, 2);
            SectorStatusLabel.Text = $"Write block command {blockNo} sent!";
        }
        catch (Exception ex)
        {
            SectorStatusLabel.Text = $"Sending error: {ex.Message}";
        }
    }
    
    
    // When we get a notification from the device
    private void UpdateModeByteFromDevice(byte modeByte)
    {
        // The event may be raised off the UI thread, so the checkbox changes are posted to the
        // main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _updatingFromDevice = true;

            // Zero checks OFF and clears every option; otherwise each set bit checks its box, e.g.
            // 0x05 checks 26BIT and COMA.
            chkOff.IsChecked = (modeByte == 0);
            chk26Bit.IsChecked = (modeByte & (1 << 0)) != 0;
            chkDot.IsChecked = (modeByte & (1 << 1)) != 0;
            chkComa.IsChecked = (modeByte & (1 << 2)) != 0;
            chkTab.IsChecked = (modeByte & (1 << 3)) != 0;
            chk2Hex2Dec.IsChecked = (modeByte & (1 << 4)) != 0;
            chkEnter.IsChecked = (modeByte & (1 << 5)) != 0;
            chkKeyRight.IsChecked = (modeByte & (1 << 6)) != 0;
            chkRevers.IsChecked = (modeByte & (1 << 7)) != 0;

            _currentModeByte = modeByte;

            _updatingFromDevice = false;
        });
    }

    private void UpdateFlagsFromDevice(byte flagsLow)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _updatingFromDevice = true;

            chkOff.IsChecked = (flagsLow == 0);
            chk26Bit.IsChecked = (flagsLow & (1 << 0)) != 0;
            chkDot.IsChecked = (flagsLow & (1 << 1)) != 0;
            chkComa.IsChecked = (flagsLow & (1 << 2)) != 0;
            chkTab.IsChecked = (flagsLow & (1 << 3)) != 0;
            chk2Hex2Dec.IsChecked = (flagsLow & (1 << 4)) != 0;
            chkEnter.IsChecked = (flagsLow & (1 << 5)) != 0;
            chkKeyRight.IsChecked = (flagsLow & (1 << 6)) != 0;
            chkRevers.IsChecked = (flagsLow & (1 << 7)) != 0;

            // X2 gives two hex digits, so 0x21 shows as "Read: 0x21".
            StatusLabel.Text = $"Read: 0x{flagsLow:X2}";
            _updatingFromDevice = false;
        });
    }
    private void UpdateSectorStatus(bool success)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            SectorStatusLabel.Text = success ? "Sector write successful!" : "Error writing sector!";
        });
    }

    // Device search
    private async void LoadReaders()
    {
        // Both are cleared together so the picker names and the ID map stay in step.
        Readers.Clear();
        deviceIds.Clear();
        // We filter by Garlatix VID
        var devices = await DeviceInformation.FindAllAsync(HidDevice.GetDeviceSelector(usagePage, usageId));
        foreach (var device in devices)
        {
            // Device IDs contain the vendor as "VID_0483"; the comparison ignores case.
            if (device.Id.Contains($"VID_{vendorId:X4}", StringComparison.OrdinalIgnoreCase))
            {
                // Every match gets the same name and the loop breaks after the first, so at most
                // one reader is listed.
                string name = "Garlatix reader MR2";
                if (!deviceIds.ContainsKey(name))
                {
                    Readers.Add(name);
                    deviceIds.Add(name, device.Id);
                    break;
                }
            }
        }
        // Overrides the XAML title once the search completes, depending on whether a reader was
        // found.
        ReaderPicker.Title = Readers.Count == 0 ? "No Readers Available" : "Select a Reader";
    }

    private void StartDeviceWatcher()
    {
        // The same selector as LoadReaders; a reader coming or going reloads the list.
        _watcher = DeviceInformation.CreateWatcher(HidDevice.GetDeviceSelector(usagePage, usageId));
        _watcher.Added += (s, e) => MainThread.BeginInvokeOnMainThread(LoadReaders);
        _watcher.Removed += (s, e) => MainThread.BeginInvokeOnMainThread(LoadReaders);
        _watcher.Start();
    }

    private async Task MonitorDeviceAsync()
    {
        // Once a second, a connected reader that the selector no longer finds is let go as a
        // Disconnect click does.
        while (true)
        {
            await Task.Delay(1000);
            if (!hid.IsConnected) continue;

            var devices = await DeviceInformation.FindAllAsync(HidDevice.GetDeviceSelector(usagePage, usageId));
            if (!devices.Any(d => d.Id == hid.DeviceId))
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (_isConnected) ConnectButton_Clicked(ConnectButton, EventArgs.Empty);
                });
            }
        }
    }
}
