/*
 * Finds the Windows Bluetooth radio and paired devices through bthprops.cpl, and opens RFCOMM
 * stream sockets to a device address and service GUID. A missing library or entry point counts as
 * no Bluetooth, giving false or an empty list. Paired devices are sorted with phones, judged by
 * major device class, in front. ConnectAsync builds its socket address with the nested
 * BluetoothEndPoint and races the blocking connect against a delay.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ZenbeLix.Core;

// Windows Bluetooth RFCOMM: enumerate radios and paired devices through bthprops.cpl and
// connect through an AF_BTH socket.
[SupportedOSPlatform("windows")]
internal static class BluetoothRfcomm
{
    /// <summary>
    /// These numbers are cast into the Socket constructor and BluetoothEndPoint. MajorClassPhone is
    /// compared with bits 8-12 of the class of device.
    /// </summary>
    private const int AF_BTH = 32, BTHPROTO_RFCOMM = 3;
    private const int MajorClassPhone = 0x02;

    [StructLayout(LayoutKind.Sequential)] private struct FindRadioParams { public uint dwSize; }

    /// <summary>
    /// Field order and types must match the native search parameters, because the struct is passed
    /// by ref and its marshalled size goes into dwSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SearchParams
    {
        public uint dwSize; public int fReturnAuthenticated, fReturnRemembered, fReturnUnknown, fReturnConnected, fIssueInquiry;
        public byte cTimeoutMultiplier; public nint hRadio;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemTime
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DeviceInfo
    {
        public uint dwSize;
        public ulong Address;
        public uint ulClassofDevice;
        public int fConnected, fRemembered, fAuthenticated;
        public SystemTime stLastSeen, stLastUsed;
        /// <summary>
        /// This is a fixed inline Unicode buffer, so changing SizeConst changes the size passed as
        /// dwSize.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)] public string szName;
    }

    [DllImport("bthprops.cpl", SetLastError = true)]
    private static extern nint BluetoothFindFirstRadio(ref FindRadioParams p, out nint radio);
    [DllImport("bthprops.cpl", SetLastError = true)]
    private static extern bool BluetoothFindRadioClose(nint find);

    [DllImport("bthprops.cpl", SetLastError = true)]
    private static extern nint BluetoothFindFirstDevice(ref SearchParams search, ref DeviceInfo info);
    [DllImport("bthprops.cpl", SetLastError = true)]
    private static extern bool BluetoothFindNextDevice(nint find, ref DeviceInfo info);
    [DllImport("bthprops.cpl", SetLastError = true)]
    private static extern bool BluetoothFindDeviceClose(nint find);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    public static bool RadioOn()
    {
        try
        {
            var fp = new FindRadioParams { dwSize = (uint)Marshal.SizeOf<FindRadioParams>() };
            var find = BluetoothFindFirstRadio(ref fp, out var radio);
            if (find == nint.Zero) return false;
            // Only presence is reported, so the radio handle and the search handle are both closed
            // at once.
            CloseHandle(radio); BluetoothFindRadioClose(find);
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    public sealed record Device(ulong Address, string Name, uint ClassOfDevice)
    {
        /// <summary>
        /// The major class sits in bits 8-12. For 0x5A020C, shifting gives 0x5A02 and masking with
        /// 0x1F gives 0x02, so IsPhone is true.
        /// </summary>
        public bool IsPhone => (ClassOfDevice >> 8 & 0x1F) == MajorClassPhone;
    }

    // Paired/remembered devices, phones first.
    public static List<Device> PairedDevices()
    {
        var res = new List<Device>();
        try
        {
            var search = new SearchParams
            {
                dwSize = (uint)Marshal.SizeOf<SearchParams>(),
                fReturnAuthenticated = 1, fReturnRemembered = 1, fReturnConnected = 1,
            };
            var info = new DeviceInfo { dwSize = (uint)Marshal.SizeOf<DeviceInfo>() };
            var find = BluetoothFindFirstDevice(ref search, ref info);
            // A zero handle means no device matched or the search failed, and the list comes back
            // empty.
            if (find == nint.Zero) return res;
            try
            {
                do
                {
                    // Devices that are neither authenticated nor remembered are dropped.
                    if (info.fAuthenticated != 0 || info.fRemembered != 0)
                        res.Add(new Device(info.Address, info.szName ?? "", info.ulClassofDevice));
                    // Each FindNext call gets a fresh struct with dwSize set again, so no fields
                    // from the previous device remain.
                    info = new DeviceInfo { dwSize = (uint)Marshal.SizeOf<DeviceInfo>() };
                } while (BluetoothFindNextDevice(find, ref info));
            }
            finally { BluetoothFindDeviceClose(find); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // The failure is logged, not thrown, and the list gathered so far is still returned.
            Log.Warn(Lang.T("Bluetooth Windows недоступен: ", "Windows Bluetooth not available: ") + ex.Message);
        }
        // The sort is descending on IsPhone: true compares above false, so phones come first.
        // Order inside each group is not guaranteed.
        res.Sort((a, b) => b.IsPhone.CompareTo(a.IsPhone));
        return res;
    }

    // `timeoutMs` is an overall cap: Socket.Connect itself has no timeout, and cancelling the caller's
    // Task doesn't unblock it — otherwise a connect that never completes would hang forever.
    public static async Task<Socket> ConnectAsync(ulong address, Guid service, int timeoutMs, CancellationToken ct)
    {
        var sock = new Socket((System.Net.Sockets.AddressFamily)AF_BTH, SocketType.Stream, (ProtocolType)BTHPROTO_RFCOMM);
        try
        {
            var connectTask = Task.Run(() => sock.Connect(new BluetoothEndPoint(address, service)));
            // Task.Delay finishes first either on timeout or, when ct is cancelled, as a cancelled
            // task. WhenAny returns it in both cases.
            var done = await Task.WhenAny(connectTask, Task.Delay(timeoutMs, ct)).ConfigureAwait(false);
            if (done != connectTask)
            {
                sock.Dispose();
                // Cancellation surfaces as OperationCanceledException, and only a plain timeout
                // reaches the TimeoutException.
                ct.ThrowIfCancellationRequested();
                // This is integer division, so 2500 ms shows as 2 s.
                throw new TimeoutException(Lang.T("нет ответа за ", "no answer in ") + (timeoutMs / 1000) + Lang.T(" с", " s"));
            }
            // Any connect failure is rethrown here, and the catch below disposes the socket before
            // passing it on.
            await connectTask.ConfigureAwait(false);
            return sock;
        }
        catch { sock.Dispose(); throw; }
    }

    internal static (int, int, int) StructSizes() =>
        (Marshal.SizeOf<FindRadioParams>(), Marshal.SizeOf<SearchParams>(), Marshal.SizeOf<DeviceInfo>());

    // Bytes of the socket address that ConnectAsync hands to the socket; off Windows, the raw Layout().
    internal static byte[] SerializeForCheck(ulong address, Guid service)
    {
        // Off Windows no SocketAddress is built, and the raw layout, including the family byte, is
        // returned.
        if (!OperatingSystem.IsWindows()) return BluetoothEndPoint.Layout(address, service);
        var sa = new BluetoothEndPoint(address, service).Serialize();
        var buf = new byte[sa.Size];
        for (var i = 0; i < sa.Size; i++) buf[i] = sa[i];
        return buf;
    }

    // AF_BTH endpoint: 30-byte address of family, 8-byte device address, service GUID and port.
    private sealed class BluetoothEndPoint(ulong address, Guid service) : EndPoint
    {
        private const int Size = 30;
        private readonly ulong _address = address;
        private readonly Guid _service = service;

        public override System.Net.Sockets.AddressFamily AddressFamily => (System.Net.Sockets.AddressFamily)AF_BTH;

        public override SocketAddress Serialize()
        {
            var sa = new SocketAddress((System.Net.Sockets.AddressFamily)AF_BTH, Size);
            var buf = Layout(_address, _service);
            // Bytes 0-1 are left as SocketAddress set them from the family given to its
            // constructor.
            for (var i = 2; i < Size; i++) sa[i] = buf[i];
            return sa;
        }

        internal static byte[] Layout(ulong address, Guid service)
        {
            var buf = new byte[Size];
            buf[0] = AF_BTH;
            buf[1] = 0;
            // The address goes at bytes 2-9 in BitConverter byte order and the GUID at bytes
            // 10-25. Bytes 26-29, the port, stay zero.
            BitConverter.GetBytes(address).CopyTo(buf, 2);
            service.ToByteArray().CopyTo(buf, 10);
            return buf;
        }

        public override EndPoint Create(SocketAddress socketAddress)
        {
            var addrBytes = new byte[8];
            for (var i = 0; i < 8; i++) addrBytes[i] = socketAddress[2 + i];
            // Only the address is read back, and the service GUID is carried over from this
            // instance.
            return new BluetoothEndPoint(BitConverter.ToUInt64(addrBytes, 0), _service);
        }

        /// <summary>
        /// This prints twelve uppercase hex digits, zero-padded; 0x1A2B3C4D5E6F prints as
        /// 1A2B3C4D5E6F.
        /// </summary>
        public override string ToString() => _address.ToString("X12");
    }
}
