using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Pritebex.DCWlan;

/// <summary>
/// Declares UseSeperatedLogFileAttribute as supported so a configuration file may set it on this
/// source without error.
/// </summary>
class MyTraceSource : TraceSource
{
    protected string useseperatedlogfileattribute;
    public MyTraceSource(string s, SourceLevels l) : base(s, l) { }
    public MyTraceSource(string s) : base(s) { useseperatedlogfileattribute = ""; }
    public string UseSeperatedLogFileAttribute
    {
        // The configuration file's attribute on this source, when it has one.
        get { return Attributes["UseSeperatedLogFileAttribute"] ?? useseperatedlogfileattribute ?? ""; }
        set { useseperatedlogfileattribute = value; }
    }
    protected override string[] GetSupportedAttributes()
    {
        string[] ret = new string[1];
        ret[0] = "UseSeperatedLogFileAttribute";
        return ret;
    }
};
/// <summary>
/// Enters the monitor on construction and exits on Dispose, for use in a using block; each Lock
/// must be disposed exactly once on the thread that made it.
/// </summary>
class Lock : IDisposable
{
    // Fields
    private object _syncObject;

    // Methods
    public Lock(object obj)
    {
        this._syncObject = obj;
        Monitor.Enter(this._syncObject);
    }
    private void Release()
    {
        Monitor.Exit(this._syncObject);
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.I1)] bool bDisposing)
    {
        if (bDisposing)
        {
            Monitor.Exit(this._syncObject);
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
}


partial class NativeWifi : IDisposable
{
    public static TraceSource traceSrc = new TraceSource("DCWlanTrace");
    public static TraceSource traceSrcDhcpServer = new TraceSource("DCDhcpServerTrace");
    public static MyTraceSource traceSrcSupplicant = new MyTraceSource("DCWpaSupplicantTrace");
    //Instance of this class
    private static NativeWifi _instance;
    private static object _syncObject = new object();
    private unsafe void* m_hWlanClient;

    private NativeWlanEventHandler wlanEventHandler;
    private static System.Threading.Mutex m_mut = new Mutex();

    // List of registered devices for events
    private static List<DCWlanVInterface> m_interfaces = new List<DCWlanVInterface>();
    // Manager instance
    private static DCAdaptersManager m_manager;
    // Info about Hosted network guid
    private static Guid? m_hostedNetworkPhyId = null;

    private void Release()
    {
        CloseWlanClient();
    }

    // Opens the wlan client and registers for its notifications; a failure leaves the handle null.
    private unsafe NativeWifi()
    {
        uint version, prev;
        void* h;
        uint err = Wlanapi.WlanOpenHandle(2, null, out version, out h);
        if (err != 0)
        {
            NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, "WlanOpenHandle failed {0}", err);
            return;
        }
        m_hWlanClient = h;
        wlanEventHandler = new NativeWlanEventHandler(OnWlanNotification);
        err = Wlanapi.WlanRegisterNotification(h, Wlanapi.WLAN_NOTIFICATION_SOURCE_ACM, true, wlanEventHandler, IntPtr.Zero, null, out prev);
        if (err != 0)
            NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, "WlanRegisterNotification failed {0}", err);
    }

    private unsafe void CloseWlanClient()
    {
        if (m_hWlanClient != null)
        {
            Wlanapi.WlanCloseHandle(m_hWlanClient, null);
            m_hWlanClient = null;
        }
    }

    // Passes the notifications of the wlan service on as DC events of the interface.
    private void OnWlanNotification(Native._WLAN_NOTIFICATION_DATA data, IntPtr context)
    {
        NativeWifi.traceSrc.TraceInformation("NativeWifi::OnWlanNotification: {0} {1}", data.NotificationCode, data.InterfaceGuid);
        switch (data.NotificationCode)
        {
            case Wlanapi.wlan_notification_acm_interface_arrival:
                RaiseDCEvent(data.InterfaceGuid, DCEventType.DC_Event_AdapterArrival, data.InterfaceGuid.ToString("B"));
                break;
            case Wlanapi.wlan_notification_acm_interface_removal:
                RaiseDCEvent(data.InterfaceGuid, DCEventType.DC_Event_AdapterRemove, data.InterfaceGuid.ToString("B"));
                break;
            case Wlanapi.wlan_notification_acm_connection_start:
                RaiseDCEvent(data.InterfaceGuid, DCEventType.DC_Event_ConnectionStart, data.strProfileName);
                break;
            case Wlanapi.wlan_notification_acm_connection_complete:
                RaiseDCEvent(data.InterfaceGuid, DCEventType.DC_Event_ConnectionComplete, data.strProfileName);
                break;
            case Wlanapi.wlan_notification_acm_connection_attempt_fail:
                RaiseDCEvent(data.InterfaceGuid, DCEventType.DC_Event_ConnectionAttemptFail, String.Format("{0} (reason 0x{1:x})", data.strProfileName, data.reasonCode));
                break;
            case Wlanapi.wlan_notification_acm_scan_fail:
                RaiseDCEvent(data.InterfaceGuid, DCEventType.DC_Event_Auto_Scan_Fail, "Scan failed");
                break;
        }
    }



    // Summary:
    //     Returns the native Wifi handle, which can be used for performing functions
    //     not normally available via the native Wifi API.
    //     call this whenever it creates a wifi instance form dot net
    public static unsafe void* GetWlanHandle()
    {
        // The null test is repeated inside the lock, so two threads cannot both create an
        // instance.
        if (_instance == null)
        {
            lock (_syncObject)
            {
                if (_instance == null)
                    _instance = new NativeWifi();
            }
        }

        void* ret = _instance.m_hWlanClient;
        // A null handle means opening the wlan client failed.
        if (ret == null)
            throw new DCException("Cannot init wlanapi handle.");
        return ret;


    }

    // Summary:
    //     Releases the native Wifi handle This is   
    //     automatically   
    //     called by wifi.
    public static void ReleaseWlanHandle()
    {
        if (_instance != null)
        {
            lock (_syncObject)
            {
                // The instance is disposed and cleared under the lock; a later GetWlanHandle opens
                // a new one.
                IDisposable instance = _instance;
                if (instance != null)
                    instance.Dispose();
                _instance = null;
            }
        }
    }

    // Registers the given manager object to receive wlan events
    [return: MarshalAs(UnmanagedType.I1)]
    public static bool RegisterWlanEvents(DCAdaptersManager manager)
    {
        bool ret = false;
        m_mut.WaitOne();
        // First caller wins; later managers are refused until the field is cleared.
        if (m_manager == null)
        {
            m_manager = manager;
            ret = true;
        }
        m_mut.ReleaseMutex();
        return ret;
    }

    // Gives up the manager's registration; true when the manager held it.
    [return: MarshalAs(UnmanagedType.I1)]
    public static bool UnRegisterWlanEvents(DCAdaptersManager manager)
    {
        bool ret = false;
        m_mut.WaitOne();
        if (m_manager == manager)
        {
            m_manager = null;
            ret = true;
        }
        m_mut.ReleaseMutex();
        return ret;
    }

    // Registers the given adapter interface to receive wlan events
    public static void RegisterAdapterEvents(DCWlanVInterface adapter)
    {
        m_mut.WaitOne();
        m_interfaces.Add(adapter);
        m_mut.ReleaseMutex();
        NativeWifi.traceSrc.TraceInformation("Adapter Interface registered for events - " + adapter.dcAdapterGuid.ToString("B"));
    }

    // Unregister Adapter interface
    public static void UnRegisterAdapterEvents(DCWlanVInterface a)
    {
        NativeWifi.traceSrc.TraceInformation("Adapter Interface Unregistered for events - " + a.dcAdapterGuid.ToString("B"));
        m_mut.WaitOne();
        if (m_interfaces.Contains(a))
        {
            m_interfaces.Remove(a);
        }
        m_mut.ReleaseMutex();
    }

    // Registers the given virtual adapter interface to receive wlan events
    [return: MarshalAs(UnmanagedType.I1)]
    public static bool RegisterAdapterHostedNetworkEvents(DCWlanVInterface adapter)
    {
        NativeWifi.traceSrc.TraceInformation("NativeWifi::RegisterAdapterHostedNetworkEvents:  {0} ", adapter);
        m_mut.WaitOne();
        m_hostedNetworkPhyId = adapter.dcAdapterGuid;
        m_mut.ReleaseMutex();
        NativeWifi.traceSrc.TraceInformation("Adapter Interface registered for Hosted Network events - " + adapter.dcAdapterGuid.ToString("B"));
        return true;
    }

    // Raises the device connect event to the dc core component
    public static void RaiseDCEvent(Guid intf, DCEventType e, object desc)
    {
        DCEventArgs args = new DCEventArgs(e, desc);

        m_mut.WaitOne();
        try
        {
            // An empty interface guid stands for the hosted network, so events are routed to the
            // adapter registered for it; with none registered, they go to no adapter.
            Guid? g = (intf.ToString("N") == Guid.Empty.ToString("N")) ? m_hostedNetworkPhyId : intf;
            // Auto-scan failures go to no adapter; the manager gets only arrival, removal and
            // connection events.
            foreach (DCWlanVInterface d in m_interfaces)
                if (d.dcAdapterGuid == g && e != DCEventType.DC_Event_Auto_Scan_Fail)
                    d.RaiseDCEvent(e, desc);

            if (m_manager != null && (e == DCEventType.DC_Event_AdapterArrival || e == DCEventType.DC_Event_AdapterRemove ||
                e == DCEventType.DC_Event_ConnectionStart || e == DCEventType.DC_Event_ConnectionComplete || e == DCEventType.DC_Event_ConnectionAttemptFail
                 ))
                m_manager.RaiseDCEvent(intf, e, desc);
        }
        finally
        {
            // Released however the handlers end, so an exception in one does not leave it held.
            m_mut.ReleaseMutex();
        }
    }




    // Summary:
    //     Releases managed resources, including the handle held by this instance.
    //
    // Parameters:
    //   bDisposing:
    //     true if the method call comes from a Dispose method (that is, it is being
    //     called deterministically); false if it is being called by the garbage
    //     collector finalizer.
    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([MarshalAs(UnmanagedType.I1)] bool bDisposing)
    {
        // The client is closed on both paths, including finalisation.
        if (bDisposing)
        {
            this.CloseWlanClient();
        }
        else
        {
            this.CloseWlanClient();
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
}
