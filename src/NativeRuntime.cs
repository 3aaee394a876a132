using System;
using System.Runtime.InteropServices;

/// <summary>
/// The native allocator and last error of the C++ layer the adapter classes came from.
/// </summary>
static unsafe class NativeRuntime
{
    // Native buffers start zeroed, as the structures read from them expect.
    public static void* @new(uint size)
    {
        IntPtr p = Marshal.AllocHGlobal((int)size);
        byte* b = (byte*)p;
        for (uint i = 0; i < size; i++)
            b[i] = 0;
        return b;
    }

    public static void delete(void* p)
    {
        if (p != null)
            Marshal.FreeHGlobal((IntPtr)p);
    }

    // The array form of delete.
    public static void deleteArray(void* p)
    {
        delete(p);
    }

    public static uint GetLastError()
    {
        return (uint)Marshal.GetLastWin32Error();
    }
}

/// <summary>
/// Receives the Native Wi-Fi notifications registered by NativeWifi.
/// </summary>
delegate void NativeWlanEventHandler(Native._WLAN_NOTIFICATION_DATA data, IntPtr context);
