/*
 * Opens up to four HID devices that match one fixed vendor and product ID pair and writes output
 * reports to them. Construct clears every slot and then fills slots one to four in order. Each
 * Connect call enumerates the HID interfaces again and skips any enumeration index that an earlier
 * slot has already claimed, so slots fill in ascending enumeration order. SendReport1 to
 * SendReport4 each write a report to their own slot and mark it disconnected when the write fails.
 * Destroy closes the handles of slots that are still connected. WinMain makes the thread STA and
 * runs the form.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;

public struct HINSTANCE__ { }

public struct HWND__ { }

public struct _HIDP_PREPARSED_DATA { }

[StructLayout(LayoutKind.Sequential)]
public unsafe struct _HIDP_CAPS
{
    public ushort Usage;
    public ushort UsagePage;
    public ushort InputReportByteLength;
    public ushort OutputReportByteLength;
    public ushort FeatureReportByteLength;
    /// <summary>
    /// The 17 reserved ushorts place the count fields after them at their native offsets, so the
    /// whole struct is 32 ushorts, or 64 bytes.
    /// </summary>
    public fixed ushort Reserved[17];
    public ushort NumberLinkCollectionNodes;
    public ushort NumberInputButtonCaps;
    public ushort NumberInputValueCaps;
    public ushort NumberInputDataIndices;
    public ushort NumberOutputButtonCaps;
    public ushort NumberOutputValueCaps;
    public ushort NumberOutputDataIndices;
    public ushort NumberFeatureButtonCaps;
    public ushort NumberFeatureValueCaps;
    public ushort NumberFeatureDataIndices;
}

[StructLayout(LayoutKind.Sequential)]
public struct _HIDD_ATTRIBUTES
{
    public uint Size;
    public ushort VendorID;
    public ushort ProductID;
    public ushort VersionNumber;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct _SECURITY_ATTRIBUTES
{
    public uint nLength;
    public void* lpSecurityDescriptor;
    public int bInheritHandle;
}

[StructLayout(LayoutKind.Sequential)]
public struct _SP_DEVINFO_DATA
{
    public uint cbSize;
    public Guid ClassGuid;
    public uint DevInst;
    public UIntPtr Reserved;
}

[StructLayout(LayoutKind.Sequential)]
public struct _SP_DEVICE_INTERFACE_DATA
{
    public uint cbSize;
    public Guid InterfaceClassGuid;
    public uint Flags;
    public UIntPtr Reserved;
}

/// <summary>
/// DevicePath is a variable-length tail that runs past the declared single byte into the malloc'd
/// block. With Pack = 1 there is no padding, so sizeof is 4 + 1 = 5.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct _SP_DEVICE_INTERFACE_DETAIL_DATA_A
{
    public uint cbSize;
    public fixed sbyte DevicePath[1];
}

// One opened HID device: handle, capabilities, output report buffer and written byte count.
[StructLayout(LayoutKind.Explicit, Size = 92)]
public unsafe struct device
{
    /// <summary>
    /// The explicit offsets fix the layout. Caps takes 64 bytes starting at 4, Report starts at 72,
    /// and Written is where WriteFile stores the byte count.
    /// </summary>
    [FieldOffset(0)] public void* Handle;
    [FieldOffset(4)] public _HIDP_CAPS Caps;
    [FieldOffset(72)] public fixed byte Report[10];
    [FieldOffset(84)] public uint Written;
}

/// <summary>
/// The four device blocks sit 92 bytes apart (20, 112, 204, 296), and 296 + 92 = 388 gives the
/// declared size.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 388)]
public unsafe struct controller
{
    /// <summary>
    /// Connected[n] is nonzero only while slot n holds an open handle. Destroy and the callers rely
    /// on it to decide whether a handle is valid.
    /// </summary>
    [FieldOffset(0)] public fixed byte Connected[4];
    /// <summary>
    /// Index[n] stores the enumeration index claimed by slot n, or -1 when the slot has none.
    /// Because enumeration starts at 0, -1 never matches.
    /// </summary>
    [FieldOffset(4)] public fixed int Index[4];
    [FieldOffset(20)] public device Device1;
    [FieldOffset(112)] public device Device2;
    [FieldOffset(204)] public device Device3;
    [FieldOffset(296)] public device Device4;
}

[SuppressUnmanagedCodeSecurity]
internal partial class Module
{
    [DllImport("hid.dll")]
    public static extern unsafe byte HidD_FreePreparsedData(_HIDP_PREPARSED_DATA* preparsedData);

    [DllImport("hid.dll")]
    public static extern unsafe int HidP_GetCaps(_HIDP_PREPARSED_DATA* preparsedData, _HIDP_CAPS* capabilities);

    [DllImport("hid.dll")]
    public static extern unsafe byte HidD_GetPreparsedData(void* hidDeviceObject, _HIDP_PREPARSED_DATA** preparsedData);

    [DllImport("setupapi.dll")]
    public static extern unsafe int SetupDiDestroyDeviceInfoList(void* deviceInfoSet);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void free(void* memory);

    [DllImport("kernel32.dll")]
    public static extern unsafe int CloseHandle(void* handle);

    [DllImport("hid.dll")]
    public static extern unsafe byte HidD_GetAttributes(void* hidDeviceObject, _HIDD_ATTRIBUTES* attributes);

    [DllImport("kernel32.dll")]
    public static extern unsafe void* CreateFileA(sbyte* fileName, uint desiredAccess, uint shareMode, _SECURITY_ATTRIBUTES* securityAttributes, uint creationDisposition, uint flagsAndAttributes, void* templateFile);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void* malloc(uint size);

    [DllImport("setupapi.dll")]
    public static extern unsafe int SetupDiGetDeviceInterfaceDetailA(void* deviceInfoSet, _SP_DEVICE_INTERFACE_DATA* deviceInterfaceData, _SP_DEVICE_INTERFACE_DETAIL_DATA_A* deviceInterfaceDetailData, uint deviceInterfaceDetailDataSize, uint* requiredSize, _SP_DEVINFO_DATA* deviceInfoData);

    [DllImport("setupapi.dll")]
    public static extern unsafe int SetupDiEnumDeviceInterfaces(void* deviceInfoSet, _SP_DEVINFO_DATA* deviceInfoData, Guid* interfaceClassGuid, uint memberIndex, _SP_DEVICE_INTERFACE_DATA* deviceInterfaceData);

    [DllImport("setupapi.dll")]
    public static extern unsafe void* SetupDiGetClassDevsA(Guid* classGuid, sbyte* enumerator, HWND__* hwndParent, uint flags);

    [DllImport("hid.dll")]
    public static extern unsafe void HidD_GetHidGuid(Guid* hidGuid);

    [DllImport("kernel32.dll")]
    public static extern unsafe int WriteFile(void* file, void* buffer, uint numberOfBytesToWrite, uint* numberOfBytesWritten, NativeOverlapped* overlapped);

    /// <summary>
    /// Initializes a caller-allocated controller in place and returns the same pointer, so a caller
    /// can allocate and construct in one expression.
    /// </summary>
    public static unsafe controller* Construct(controller* c)
    {
        // The slots must be reset before any Connect call, because Connect reads all four Index
        // entries to skip claimed devices.
        c->Index[0] = -1;
        c->Index[1] = -1;
        c->Index[2] = -1;
        c->Index[3] = -1;
        c->Connected[0] = 0;
        c->Connected[1] = 0;
        c->Connected[2] = 0;
        c->Connected[3] = 0;
        // The calling order decides which physical device lands in which slot. For example, if
        // interfaces 2 and 5 match, Connect1 claims 2, Connect2 skips 2 and claims 5, and Connect3
        // and Connect4 find nothing.
        Connect1(c);
        Connect2(c);
        Connect3(c);
        Connect4(c);
        return c;
    }

    /// <summary>
    /// Only devices that report exactly this vendor and product ID pair are kept. All other devices
    /// are opened, checked and closed.
    /// </summary>
    private const ushort VendorID = 0x16C0;
    private const ushort ProductID = 0x05DF;

    private static unsafe void Connect1(controller* c)
    {
        Connect(c, &c->Device1, 0);
    }

    private static unsafe void Connect2(controller* c)
    {
        Connect(c, &c->Device2, 1);
    }

    private static unsafe void Connect3(controller* c)
    {
        Connect(c, &c->Device3, 2);
    }

    private static unsafe void Connect4(controller* c)
    {
        Connect(c, &c->Device4, 3);
    }

    /// <summary>
    /// Claims at most one matching device for the given slot, storing its handle and capabilities
    /// in d. If no match is found, the slot keeps Connected 0 and Index -1.
    /// </summary>
    private static unsafe void Connect(controller* c, device* d, int slot)
    {
        Guid guid;
        HidD_GetHidGuid(&guid);
        void* list = SetupDiGetClassDevsA(&guid, null, null, 0x12);
        _SP_DEVICE_INTERFACE_DATA data;
        data.cbSize = (uint)sizeof(_SP_DEVICE_INTERFACE_DATA);
        // The loop ends when SetupDiEnumDeviceInterfaces returns zero, which happens once no
        // interface exists at index i.
        for (int i = 0; SetupDiEnumDeviceInterfaces(list, null, &guid, (uint)i, &data) != 0; i++)
        {
            // This skip prevents two slots from opening the same device. Without it, every Connect
            // call would claim the first match.
            if (c->Index[0] == i || c->Index[1] == i || c->Index[2] == i || c->Index[3] == i)
                continue;
            uint size = 0;
            // This first call passes no buffer and is used only to learn the required size of the
            // detail block.
            SetupDiGetDeviceInterfaceDetailA(list, &data, null, 0, &size, null);
            _SP_DEVICE_INTERFACE_DETAIL_DATA_A* detail = (_SP_DEVICE_INTERFACE_DETAIL_DATA_A*)malloc(size);
            // cbSize must hold the fixed header size, not the allocated size, or the second call
            // rejects the buffer.
            detail->cbSize = (uint)sizeof(_SP_DEVICE_INTERFACE_DETAIL_DATA_A);
            // -1 is the value CreateFileA returns on failure. Starting the handle at -1 lets a
            // failed detail query and a failed open share the same skip below.
            void* handle = (void*)-1;
            if (SetupDiGetDeviceInterfaceDetailA(list, &data, detail, size, null, null) != 0)
                handle = CreateFileA(detail->DevicePath, 0xC0000000, 3, null, 3, 0, null);
            // The path is needed only to open the device, so the block is freed before any branch
            // that could leave the loop.
            free(detail);
            if (handle == (void*)-1)
                continue;
            _HIDD_ATTRIBUTES attributes;
            attributes.Size = (uint)sizeof(_HIDD_ATTRIBUTES);
            // Attributes.Size must be set before the call. Devices whose query fails are treated
            // the same as a mismatched ID and are closed.
            if (HidD_GetAttributes(handle, &attributes) != 0 && attributes.VendorID == VendorID && attributes.ProductID == ProductID)
            {
                _HIDP_PREPARSED_DATA* preparsedData;
                // The preparsed data serves only to read Caps and is freed at once.
                // Caps.OutputReportByteLength later sets the length of every write.
                HidD_GetPreparsedData(handle, &preparsedData);
                HidP_GetCaps(preparsedData, &d->Caps);
                HidD_FreePreparsedData(preparsedData);
                d->Handle = handle;
                c->Index[slot] = i;
                c->Connected[slot] = 1;
                break;
            }
            // This line is reached only when a device was opened but did not match, so each
            // rejected handle is closed before the next index is tried.
            CloseHandle(handle);
        }
        // The list is destroyed whether or not a device was found.
        SetupDiDestroyDeviceInfoList(list);
    }

    /// <summary>
    /// Only slots flagged as connected are closed. The flags are left unchanged.
    /// </summary>
    public static unsafe void Destroy(controller* c)
    {
        if (c->Connected[0] != 0)
            CloseHandle(c->Device1.Handle);
        if (c->Connected[1] != 0)
            CloseHandle(c->Device2.Handle);
        if (c->Connected[2] != 0)
            CloseHandle(c->Device3.Handle);
        if (c->Connected[3] != 0)
            CloseHandle(c->Device4.Handle);
    }

    /// <summary>
    /// Writes one output report to slot one and returns whether the write succeeded.
    /// </summary>
    public static unsafe bool SendReport1(controller* c, int value1, int value2, int value3, int value4, int value5, int value6, int value7, int value8, int value9)
    {
        byte* report = c->Device1.Report;
        // Byte 0 is sent as 0 and acts as the report ID. Bytes 1 to 9 carry the arguments
        // truncated to their low 8 bits, so 300 becomes 44.
        report[0] = 0;
        report[1] = (byte)value1;
        report[2] = (byte)value2;
        report[3] = (byte)value3;
        report[4] = (byte)value4;
        report[5] = (byte)value5;
        report[6] = (byte)value6;
        report[7] = (byte)value7;
        report[8] = (byte)value8;
        report[9] = (byte)value9;
        // The write length comes from the device's capabilities rather than from the 10-byte
        // buffer, and the call waits for completion because no overlapped structure is passed.
        if (WriteFile(c->Device1.Handle, report, c->Device1.Caps.OutputReportByteLength, &c->Device1.Written, null) == 0)
        {
            // Closing the handle and clearing the flag together keep Destroy from closing this
            // handle a second time.
            CloseHandle(c->Device1.Handle);
            c->Connected[0] = 0;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Works the same way as SendReport1 but for slot two, using Device2 and Connected[1].
    /// </summary>
    public static unsafe bool SendReport2(controller* c, int value1, int value2, int value3, int value4, int value5, int value6, int value7, int value8, int value9)
    {
        byte* report = c->Device2.Report;
        report[0] = 0;
        report[1] = (byte)value1;
        report[2] = (byte)value2;
        report[3] = (byte)value3;
        report[4] = (byte)value4;
        report[5] = (byte)value5;
        report[6] = (byte)value6;
        report[7] = (byte)value7;
        report[8] = (byte)value8;
        report[9] = (byte)value9;
        if (WriteFile(c->Device2.Handle, report, c->Device2.Caps.OutputReportByteLength, &c->Device2.Written, null) == 0)
        {
            CloseHandle(c->Device2.Handle);
            c->Connected[1] = 0;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Writes to slot three in the same way as SendReport1.
    /// </summary>
    public static unsafe bool SendReport3(controller* c, int value1, int value2, int value3, int value4, int value5, int value6, int value7, int value8, int value9)
    {
        byte* report = c->Device3.Report;
        report[0] = 0;
        report[1] = (byte)value1;
        report[2] = (byte)value2;
        report[3] = (byte)value3;
        report[4] = (byte)value4;
        report[5] = (byte)value5;
        report[6] = (byte)value6;
        report[7] = (byte)value7;
        report[8] = (byte)value8;
        report[9] = (byte)value9;
        if (WriteFile(c->Device3.Handle, report, c->Device3.Caps.OutputReportByteLength, &c->Device3.Written, null) == 0)
        {
            // On failure, only the connected flag for slot three is cleared before returning
            // false.
            c->Connected[2] = 0;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Writes to slot four in the same way as SendReport1, and on failure only Connected[3] is
    /// cleared.
    /// </summary>
    public static unsafe bool SendReport4(controller* c, int value1, int value2, int value3, int value4, int value5, int value6, int value7, int value8, int value9)
    {
        byte* report = c->Device4.Report;
        report[0] = 0;
        report[1] = (byte)value1;
        report[2] = (byte)value2;
        report[3] = (byte)value3;
        report[4] = (byte)value4;
        report[5] = (byte)value5;
        report[6] = (byte)value6;
        report[7] = (byte)value7;
        report[8] = (byte)value8;
        report[9] = (byte)value9;
        if (WriteFile(c->Device4.Handle, report, c->Device4.Caps.OutputReportByteLength, &c->Device4.Written, null) == 0)
        {
            c->Connected[3] = 0;
            return false;
        }
        return true;
    }

    /// <summary>
    /// All four parameters are ignored. Execution blocks in Application.Run until the form closes,
    /// then returns 0.
    /// </summary>
    public static unsafe int WinMain(HINSTANCE__* hInstance, HINSTANCE__* hPrevInstance, sbyte* lpCmdLine, int nCmdShow)
    {
        // Windows Forms needs an STA thread. This check switches the apartment state only when the
        // calling thread is not already STA.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            Thread.CurrentThread.TrySetApartmentState(ApartmentState.STA);
        Application.Run(new controllerGUI.Form1());
        return 0;
    }
}
