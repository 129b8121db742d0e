/*
 * Loads a native input library from the first candidate path that exports BR_List and BR_Read, and
 * exposes its functions to managed code. The constructor's probe fills the delegate fields, and
 * every other member checks them before calling. When no library loads, device lists come back
 * empty, reads fail and token labels fall back to managed formatting. Device and state data pass
 * through stack or pinned buffers laid out to match the native side, and Dispose frees the library
 * and clears the delegates.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace RockBandLauncher;

/// <summary>
/// Managed copy of one native device entry, with its fixed id and name buffers decoded to strings.
/// </summary>
internal sealed record ControllerDeviceInfo(
    string Id,
    string Name,
    int Buttons,
    int Axes,
    int Hats);

internal sealed class ControllerBridge : IDisposable
{
    /// <summary>
    /// Handle of the loaded library; zero until a candidate loads, and zero again after Dispose.
    /// </summary>
    private nint _dllHandle;

    private BrListDelegate? _brList;
    private BrReadDelegate? _brRead;
    /// <summary>
    /// Optional export; when it is absent, FormatTokenForDevice uses FormatTokenDisplay alone.
    /// </summary>
    private BrLabelDelegate? _brLabel;

    public bool IsAvailable => _brList is not null && _brRead is not null;

    public ControllerBridge(string gameDir)
    {
        TryLoad(gameDir);
    }

    private void TryLoad(string gameDir)
    {
        // Paths are searched in this order, and Distinct drops repeats, such as when the game
        // directory is also the base directory.
        var candidates = new[]
        {
            Path.Combine(gameDir, "rb1-input.dll"),
            Path.Combine(AppContext.BaseDirectory, "rb1-input.dll"),
            Path.Combine(AppContext.BaseDirectory, "build-nxr", "rb1-input.dll"),
            Path.Combine(Directory.GetCurrentDirectory(), "build-nxr", "rb1-input.dll"),
            Path.Combine(Directory.GetCurrentDirectory(), "build", "rb1-input.dll")
        }.Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var path in candidates)
        {
            if (!File.Exists(path))
                continue;

            if (!NativeLibrary.TryLoad(path, out var handle))
                continue;

            // BR_List and BR_Read are both required, so a library lacking either is freed and the
            // next candidate is tried.
            if (!NativeLibrary.TryGetExport(handle, "BR_List", out var pList) ||
                !NativeLibrary.TryGetExport(handle, "BR_Read", out var pRead))
            {
                NativeLibrary.Free(handle);
                continue;
            }

            _dllHandle = handle;
            _brList = Marshal.GetDelegateForFunctionPointer<BrListDelegate>(pList);
            _brRead = Marshal.GetDelegateForFunctionPointer<BrReadDelegate>(pRead);

            if (NativeLibrary.TryGetExport(handle, "BR_Label", out var pLabel))
                _brLabel = Marshal.GetDelegateForFunctionPointer<BrLabelDelegate>(pLabel);

            // The first usable candidate wins; if none loads, the delegates stay null and
            // IsAvailable is false.
            return;
        }
    }

    public unsafe List<ControllerDeviceInfo> ListDevices()
    {
        var devices = new List<ControllerDeviceInfo>();
        if (_brList is null)
            return devices;

        const int capacity = 16;
        var buffer = stackalloc BR_Device[capacity];
        // The clamp stops a return above 16 from reading past the buffer; a zero or negative count
        // yields an empty list.
        var count = Math.Min(_brList(buffer, capacity), capacity);
        for (var i = 0; i < count; i++)
        {
            var device = buffer + i;
            devices.Add(new ControllerDeviceInfo(
                ReadUtf8Fixed(device->id, 128),
                ReadUtf8Fixed(device->name, 256),
                device->buttons,
                device->axes,
                device->hats));
        }

        return devices;
    }

    public unsafe bool TryReadState(string deviceId, out BR_State state)
    {
        state = default;
        if (_brRead is null || string.IsNullOrWhiteSpace(deviceId))
            return false;

        fixed (BR_State* statePtr = &state)
        {
            // The native call writes into the pinned out parameter, and any nonzero result counts
            // as success.
            return _brRead(deviceId, statePtr) != 0;
        }
    }

    public unsafe string FormatTokenForDevice(string deviceId, string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return "Unassigned";

        if (_brLabel is not null && !string.IsNullOrWhiteSpace(deviceId))
        {
            var bufferSize = 64;
            var buffer = stackalloc byte[bufferSize];

            // A nonzero return with a blank label still falls through to the managed format.
            if (_brLabel(deviceId, token, buffer, bufferSize) != 0)
            {
                var label = ReadUtf8Fixed(buffer, bufferSize);
                if (!string.IsNullOrWhiteSpace(label))
                    return label;
            }
        }

        return FormatTokenDisplay(token);
    }

    public static string FormatTokenDisplay(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return "Unassigned";

        var parts = token.Split(':');
        // Indices in tokens are zero-based, so "button:0" shows as "Button 1".
        if (parts.Length == 2 && parts[0] == "button" && int.TryParse(parts[1], out var buttonIndex))
            return $"Button {buttonIndex + 1}";

        if (parts.Length == 3 && parts[0] == "hat" && int.TryParse(parts[1], out _) && int.TryParse(parts[2], out var hatMask))
        {
            // Only single-direction masks get names, so a combined mask such as 3 shows as "D-Pad
            // Mask 3"; the middle hat index is parsed but not shown.
            var direction = hatMask switch
            {
                1 => "Up",
                2 => "Right",
                4 => "Down",
                8 => "Left",
                _ => $"Mask {hatMask}"
            };

            return $"D-Pad {direction}";
        }

        if (parts.Length == 4 && parts[0] == "axis" &&
            int.TryParse(parts[1], out var axisIndex) &&
            int.TryParse(parts[2], out var axisReference) &&
            int.TryParse(parts[3], out var axisDirection))
        {
            // A direction at or above the reference gives a plus, so "axis:2:0:1" becomes "Axis 3
            // (+)".
            var sign = axisDirection >= axisReference ? "+" : "-";
            return $"Axis {axisIndex + 1} ({sign})";
        }

        // Unrecognized tokens are shown unchanged.
        return token;
    }

    private static unsafe string ReadUtf8Fixed(byte* ptr, int maxLen)
    {
        int len = 0;
        // Reading stops at the first zero byte or at maxLen, so an unterminated buffer is never
        // read past its size.
        while (len < maxLen && ptr[len] != 0)
            len++;

        return len == 0
            ? string.Empty
            : Encoding.UTF8.GetString(ptr, len);
    }

    public void Dispose()
    {
        // Repeated calls do no further work; afterwards IsAvailable is false and every member
        // behaves as if nothing loaded.
        if (_dllHandle != IntPtr.Zero)
        {
            NativeLibrary.Free(_dllHandle);
            _dllHandle = IntPtr.Zero;
        }
        _brList = null;
        _brRead = null;
        _brLabel = null;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate int BrListDelegate(BR_Device* devices, int capacity);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate int BrReadDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string id, BR_State* state);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate int BrLabelDelegate(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string token,
        byte* outBuf,
        int capacity);

    /// <summary>
    /// Field order and sizes must match the native struct, because the library writes raw bytes
    /// into these buffers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct BR_Device
    {
        public fixed byte id[128];
        public fixed byte name[256];
        public int buttons;
        public int axes;
        public int hats;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct BR_State
    {
        public ulong buttons;
        public fixed int axes[16];
        public fixed byte hats[4];
        public int axis_count;
        public int hat_count;
    }
}
