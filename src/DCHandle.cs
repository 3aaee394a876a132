/*
 * Models a Windows WLAN interface that can run a hosted network (soft AP). WlanAdapter keeps the
 * interface GUID, description, client handle and MAC, plus native buffers for connection, radio
 * and hosted-network status. IsSoftAPRunning and GetAPDeviceList call GetHostedNetworkState and
 * read m_apConnection only when that call returns 0. GetHostProfile loads this interface's saved
 * DCHostProfile from a DPAPI-protected file. Static helpers turn frequencies and PHY types into
 * DCWirelessBand values and channel numbers. Disposal runs from WlanAdapter, which frees its
 * native buffers, down to PritebexDevice, which resets the handle; WlanSta holds each station's
 * address, name and type.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

using Pritebex.DCWlan;

/// <summary>
/// DCWlan's stations or clients found in the Host Network Device List.
/// </summary>
class WlanSta : PhysicalAddress
{
    public String _name;
    public String _type;

    /// <summary>
    /// Used when only an address is known; name and type start empty rather than null, so callers
    /// can print them without checks.
    /// </summary>
    public WlanSta(byte[] a)
        : base(a) 
    {
        this._name = "";
        this._type = "";
    }

    // A station of the supplicant's group: its name comes as UTF-8 octets, its type as the WPS
    // primary device type.
    public WlanSta(DCWpaSupplicantLib.tag_sta_info s)
        : base(s.addr)
    {
        // device_name arrives as a string whose chars each carry one octet. Encoding it as
        // iso-8859-1 turns every char back into its byte unchanged, and decoding those bytes as
        // UTF-8 rebuilds multi-byte characters. For example, the two chars U+00C3 U+00A9 become
        // the bytes C3 A9 and then the single char é.
        this._name = s.device_name == null ? "" : System.Text.Encoding.UTF8.GetString(System.Text.Encoding.GetEncoding("iso-8859-1").GetBytes(s.device_name));
        this._type = s.pri_dev_type ?? "";
    }
}

unsafe partial class  PritebexDevice : IDisposable
{
    /// <summary>
    /// Only the Guid constructor sets this; the other constructors, including the one WlanAdapter's
    /// copy constructor reaches through base(), leave it as Guid.Empty.
    /// </summary>
    protected Guid m_deviceId;
    void *m_handle;

    public PritebexDevice(Guid id)
    {
        // Every constructor and Dispose store this same all-ones pointer value, and no other value
        // is ever stored in m_handle.
        m_handle = (void *)(0xffffffffffffffff);
        this.m_deviceId = id;
    }

    public PritebexDevice()
    {
        m_handle = (void*)(0xffffffffffffffff);
    }

    public PritebexDevice(String name)
    {
        m_handle = (void*)(0xffffffffffffffff);
    }

    /// <summary>
    /// Calls the virtual Dispose(true), so WlanAdapter's override frees its native buffers before
    /// this class resets the handle.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // The driver device is never opened here, so there is no handle to close.
        m_handle = (void*)(0xffffffffffffffff);
    }

}

unsafe partial class WlanAdapter : PritebexDevice
{
    public Guid m_intfGuid;
    public String m_intfDesc;
    public _WLAN_INTERFACE_STATE  m_state;
    public void* m_hWlanClient;
    public PhysicalAddress m_mac;
    public Guid m_intfNativeHostedGuid;
    /// <summary>
    /// These four pointers own buffers from NativeRuntime.@new. The copy constructor creates them,
    /// only freeDynamicMemory releases them, and they are null after Dispose(true).
    /// </summary>
    private _WLAN_CONNECTION_ATTRIBUTES *m_connection;
    private UInt32 m_dwWlanError;
    private _WLAN_RADIO_STATE *m_radios;
    private _DOT11_PHY_TYPE *m_radioTypes;
    //softap.
    private _WLAN_HOSTED_NETWORK_STATUS *m_apConnection;
    /// <summary>
    /// Returned as-is by GetHostNetworkDeviceList, so callers share this array rather than getting
    /// a copy.
    /// </summary>
    private WlanSta[] m_devices;

    /// <summary>
    /// Copies the interface identity and the client handle pointer, which is shared rather than
    /// duplicated. It does not copy the error code, the device list or the native buffers: each
    /// copy gets fresh allocations, so two objects never free the same memory. The contents of the
    /// new buffers are not set here, apart from the PHY count.
    /// </summary>
    public WlanAdapter(WlanAdapter from)
    {
        m_intfGuid = from.m_intfGuid;
        m_state = from.m_state;
        m_intfDesc = from.m_intfDesc;
        m_hWlanClient = from.m_hWlanClient;
        m_mac = from.m_mac;
        m_intfNativeHostedGuid = from.m_intfNativeHostedGuid;
        m_connection = (_WLAN_CONNECTION_ATTRIBUTES *)NativeRuntime.@new(604);
        m_radios = (_WLAN_RADIO_STATE *)NativeRuntime.@new(772);
        // GetRadioNumber reads this count, so a fresh copy reports 0 radios.
        m_radios->dwNumberOfPhys = 0;
        m_radioTypes = (_DOT11_PHY_TYPE *)NativeRuntime.@new(40);
        m_apConnection = (_WLAN_HOSTED_NETWORK_STATUS *)NativeRuntime.@new(52);
    }

    /// <summary>
    /// The three public virtual methods below forward to private helpers, so a subclass can
    /// override the public entry points while the helpers keep the hosted-network checks.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool IsSoftAPRunning()
    {
        return IsWlanHostedNetworkUp();
    }

    public virtual string GetAPssid()
    {
        return GetHostedNetworkSSID();
    }

    public virtual WlanSta [] GetAPDeviceList()
    {
        return GetHostNetworkDeviceList();
        
    }

    /// <summary>
    /// Returns null, after logging the message, whenever the file is missing or unreadable, cannot
    /// be decrypted for this user with this interface's GUID, or does not deserialize to a
    /// DCHostProfile.
    /// </summary>
    public DCHostProfile GetHostProfile()
    {
        string fileName = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // No separator is added before the GUID, so the file inside the Profiles folder is named
        // P2P followed by the GUID in its default hyphenated form.
        fileName += @"\Pritebex\DirectConnect\Profiles\P2P";
        fileName += m_intfGuid.ToString();

        System.IO.Stream fileStream=null;
        DCHostProfile p=null;
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetHostProfile: ");

        p = null;
        try
        {
            // FileShare.ReadWrite lets this read succeed while another handle has the file open
            // for writing.
            fileStream= new System.IO.FileStream(fileName, System.IO.FileMode.Open,
             System.IO.FileAccess.Read,System.IO.FileShare.ReadWrite);

            
            // The whole file is read, and only the bytes read are passed to Unprotect.
            byte[] encryptedBlob = new byte[fileStream.Length];
            
            Int32 dwBytesRead=fileStream.Read(encryptedBlob, 0, encryptedBlob.Length);
            Array.Resize(ref encryptedBlob, dwBytesRead);
            // The interface GUID's bytes are the DPAPI entropy, so a blob saved for one interface
            // will not decrypt for another. CurrentUser scope ties the blob to the Windows user
            // who protected it.
            byte[] id = m_intfGuid.ToByteArray();
            
            byte[] plainTextBlob = System.Security.Cryptography.ProtectedData.Unprotect(encryptedBlob, id,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);

            System.IO.Stream blobStream = new System.IO.MemoryStream(plainTextBlob);
            System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            
            // BinaryFormatter rebuilds the whole object graph, including the DHCP, file sharing,
            // ICS and P2P settings objects, which is why those classes are marked Serializable.
            p = (DCHostProfile)formatter.Deserialize(blobStream);
        }
        catch (Exception e)
        {
            NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, e.Message);
            p = null;
        }
        finally
        {
            // fileStream stays null if the FileStream constructor threw, so this check keeps
            // finally from throwing a NullReferenceException.
            if (fileStream != null)
                fileStream.Close();
        }
        return p;
    }

    /// <summary>
    /// The &amp;&amp; short-circuits: the status in m_apConnection is read only after
    /// GetHostedNetworkState returns 0. A failed query therefore yields false instead of trusting
    /// whatever the buffer held.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    Boolean IsWlanHostedNetworkUp()
    {
        if ((GetHostedNetworkState() == 0) &&
            (m_apConnection->HostedNetworkState == _WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_active))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Applies the same test as IsWlanHostedNetworkUp. It returns null, not an empty array,
    /// whenever the hosted network is not active or the query fails.
    /// </summary>
    WlanSta[] GetHostNetworkDeviceList()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetHostNetworkDeviceList: ");
        if ((GetHostedNetworkState() == 0) && (m_apConnection->HostedNetworkState == _WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_active))
        {
            return m_devices;
        }

        return null;
    }

    void GetAdapterMAC()
    {
        NativeWifi.traceSrc.TraceInformation("WlanAdapter::GetAdapterMAC: ");

        NetworkInterface adapter;
        NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

        // Starting from PhysicalAddress.None means the check after the loop still sees that same
        // instance when no interface matched. Because of the break, the first match wins.
        m_mac = PhysicalAddress.None;

        for (int i = 0; i < nics.Length; i++)
        {
            adapter = nics[i];
            // Matches on description or on the GUID in braces, which is the form
            // NetworkInterface.Id uses, in either case.
            if ((adapter.Description == m_intfDesc) ||
            String.Equals(adapter.Id, m_intfGuid.ToString("B"), StringComparison.OrdinalIgnoreCase))
            {
                m_mac = adapter.GetPhysicalAddress();
                break;
            }
        }

        if (m_mac==PhysicalAddress.None)
        {
            NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, "Physical Adapter address not found!");
        }
    }

    /// <summary>
    /// Picks a band from f and the highest rate; an empty array or rates never above 0 count as max
    /// 0. When f is 5,001,000 or more, a max over 54 gives DC_DOT11N and anything else DC_DOT11A.
    /// Otherwise, over 54 gives DC_DOT11N, over 11 gives DC_DOT11G and the rest DC_DOT11B. Example:
    /// f = 2,437,000 with rates {1, 11, 54} gives 2437, which is not above 5000, and max 54, so
    /// DC_DOT11G.
    /// </summary>
    public static DCWirelessBand FromFrequencyToBand(UInt32 f, double[] rates)
    {
        DCWirelessBand band;
        double max = 0;
        int idx = 0;

        
        for (idx = 0; idx < rates.Length; idx++)
        {
            double r = rates[idx];
            if (r > max)
                max = r;
        }

        if ((f / 1000) > 5000)
        {
            if (max > 54)
            {
                band = DCWirelessBand.DC_DOT11N;
            }
            else
            {
                band = DCWirelessBand.DC_DOT11A;
            }
        }
        else
        {
            if (max > 54)
            {
                band = DCWirelessBand.DC_DOT11N;
            }
            else
            if (max > 11)
            {
                band = DCWirelessBand.DC_DOT11G;
            }
            else
            {
                band = DCWirelessBand.DC_DOT11B;
            }
        }

       



        return band;
    }

    /// <summary>
    /// Zero returns 0 for any band. Examples: 5180 with DC_DOT11A gives (5180 - 5000) / 5 = 36;
    /// 2437 with DC_DOT11G goes to WlanConvert2GHztoCh and gives 6.
    /// </summary>
    public static UInt32 ConvertGHztoCh(UInt32 freq, DCWirelessBand band)
    {
        if (freq == 0)
        {
            return 0;
        }

        switch (band)
        {
            
            case (DCWirelessBand.DC_DOT11N):
                if (freq > 5000)
                {
                    return (freq - 5000) / 5;
                }
                else if (freq < 5000)
                {
                    return WlanConvert2GHztoCh(freq);
                }
                // For DC_DOT11N, a freq of exactly 5000 matches neither branch and falls through
                // to return 0.
                break;
            case (DCWirelessBand.DC_DOT11A):
                return (freq - 5000) / 5;
            case (DCWirelessBand.DC_DOT11G):
            case (DCWirelessBand.DC_DOT11B):
                return WlanConvert2GHztoCh(freq);
            default:
                // The subtraction is unsigned, so anything below 4901 wraps to a huge value and
                // fails the test; only 4901 to 4999 pass. Example: 4920 gives (4920 - 4000) / 5 =
                // 184. Every other value ends at return 0.
                if (((freq - 4901) <= 98))
                {
                    return (freq - 4000) / 5;
                }
                break;
        }

        return 0;

    }

    /// <summary>
    /// Examples: 2412 gives (2412 - 2407) / 5 = 1, and 2484 gives 14. The third test is unsigned,
    /// so only 4900 to 4980 pass it; 4920 gives 256 - 80 / 5 = 240. Everything else, including 2485
    /// to 4899 and values above 4980, takes the last formula: 2532 gives (2532 - 2512) / 20 + 15 =
    /// 16.
    /// </summary>
    public static UInt32 WlanConvert2GHztoCh(UInt32 freq)
    {
        UInt32 value;

        if (freq == 2484)
        {
            value = 14;
        }
        else if (freq < 2484)
        {
            value = (freq - 2407) / 5;
        }
        else if ((freq - 4900) <= 80)
        {
            value = (256 - (5000 - freq) / 5);
        }
        else
        {
            value = (freq - 2512) / 20 + 15;
        }
        return value;
    }

    /// <summary>
    /// Example: 5180 gives 36, and 5745 gives 149.
    /// </summary>
    public static UInt32 WlanConvert5GHztoCh(UInt32 freq)
    {
        return (freq - 5000)/ 5;
    }

    /// <summary>
    /// Example: 4920 gives (4920 - 4000) / 5 = 184.
    /// </summary>
    public static UInt32 WlanConvert11jGHztoCh(UInt32 freq)
    {
        return (freq - 4000)/ 5;
    }

    /// <summary>
    /// Any PHY type not listed maps to DC_Band_Unknown rather than throwing.
    /// </summary>
    public static Pritebex.DCWlan.DCWirelessBand ConvertPhyTypeToBand(_DOT11_PHY_TYPE T)
    {
        Pritebex.DCWlan.DCWirelessBand band;

        switch (T)
        {
            case _DOT11_PHY_TYPE.dot11_phy_type_ofdm:
                band = Pritebex.DCWlan.DCWirelessBand.DC_DOT11A;
                break;
            case _DOT11_PHY_TYPE.dot11_phy_type_dsss:
            case _DOT11_PHY_TYPE.dot11_phy_type_hrdsss:
                band = Pritebex.DCWlan.DCWirelessBand.DC_DOT11B;
                break;
            case _DOT11_PHY_TYPE.dot11_phy_type_erp:
                band = Pritebex.DCWlan.DCWirelessBand.DC_DOT11G;
                break;
            case _DOT11_PHY_TYPE.dot11_phy_type_ht:
                band = Pritebex.DCWlan.DCWirelessBand.DC_DOT11N;
                break;
            default:
                band = Pritebex.DCWlan.DCWirelessBand.DC_Band_Unknown;
                break;
        }            
        return band;
    }

    #region IDisposable Members
    /// <summary>
    /// Only an explicit Dispose frees the native buffers, and the finally still resets the base
    /// handle if freeing throws. With disposing false, the buffers are left alone and only the base
    /// runs.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            try
            {
                freeDynamicMemory();
            }
            finally
            {
                base.Dispose(true);
            }
        }
        else
        {
            base.Dispose(false);
        }        
    }

    void freeDynamicMemory()
    {
        // These must come from NativeRuntime.@new and must be freed exactly once, so each is
        // cleared and a second Dispose frees nothing.
        NativeRuntime.delete(m_connection);
        m_connection = null;
        NativeRuntime.delete(m_radios);
        m_radios = null;
        NativeRuntime.delete(m_radioTypes);
        m_radioTypes = null;
        NativeRuntime.delete(m_apConnection);
        m_apConnection = null;
    }

    /// <summary>
    /// m_dwWlanError is not copied by the copy constructor, so a new copy reports 0.
    /// </summary>
    public uint GetWlanErrorCode()
    {
        return m_dwWlanError;
    }


    /// <summary>
    /// Reads through m_radios, so this must be called before Dispose(true) sets that pointer to
    /// null.
    /// </summary>
    public uint GetRadioNumber()
    {
       return  (uint)m_radios->dwNumberOfPhys;
    }
    #endregion
}
