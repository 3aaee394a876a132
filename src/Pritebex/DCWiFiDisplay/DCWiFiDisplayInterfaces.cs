/*
 * Declares the Wi-Fi Display contracts and the values they exchange. DCWFDInterface switches
 * display support on a P2P adapter, refreshes the information elements it advertises, and lists or
 * reconnects known displays. DCDisplayDevice drives a session and its stream on one sink. The
 * enums give the sub-element ids of the display information element and the status, state and
 * event codes that a session reports, the events arriving through DDEventHandler.
 */
using System;
using System.Collections.Generic;
using Pritebex.DCWlan;

namespace Pritebex.DCWiFiDisplay
{
    /// <summary>
    /// The callback given to StartSession; unlike DCEventHandler it receives only the event
    /// arguments, with no sender.
    /// </summary>
    public delegate void DDEventHandler(DDEventArgs e);

    /// <summary>
    /// Wi-Fi Display on a P2P adapter: the display IEs it publishes and the displays it can
    /// reconnect.
    /// </summary>
    public interface DCWFDInterface
    {
        DCWFDInfoElements displayIEs { get; }
        bool EnableDisplay(bool e);
        bool UpdateDisplayIEs();
        List<DCRawDevice> GetDisplayDevices();
        bool ConnectDisplay(DCRawDevice device);
    }

    /// <summary>
    /// A neighbour that is a Wi-Fi Display sink: a display session runs on it.
    /// </summary>
    public interface DCDisplayDevice : DCDevice
    {
        /// <summary>
        /// The session's events are delivered to the handler passed here, and each session call
        /// reports its outcome as a DDStatus value.
        /// </summary>
        DDStatus StartSession(DCDisplayConfig config, DDEventHandler hdl);
        DDStatus StopSession();
        DDStatus StartStream();
        DDStatus StopStream();
        DDStatus SetCaptureRect(DCDisplayCapRect capRect);
        DDStatus OpenFilterGraphView();
        DDStatus CloseFilterGraphView();
        /// <summary>
        /// The session's current DDState, one of the five values declared below.
        /// </summary>
        DDState CurrentState { get; }
    }

    /// <summary>
    /// The two device-type bits of the device information sub-element.
    /// </summary>
    public enum DCDisplayType { Source = 0, PrimarySink = 1, SecondarySink = 2, SourcePrimarySink = 3 }

    public enum NativeResolutionRefreshRateIndexes { IndexToCEA, IndexToVESA, IndexToHH }

    public enum DCWFDSubElementID
    {
        DCWFDDeviceInfo = 0,
        DCWFDAssociatedBSSID = 1,
        DCWFDAudioFormats = 2,
        DCWFDVideoFormats = 3,
        DCWFD3DVideoFormats = 4,
        DCWFDContentProtection = 5,
        DCWFDCoupledSinkInfo = 6,
        DCWFDExtendedCapability = 7,
        DCWFDLocalIPAddress = 8,
        DCWFDSessionInfo = 9,
        /// <summary>
        /// One past the highest id, so it equals the number of sub-element ids 0 to 9 and can size
        /// a table indexed by them.
        /// </summary>
        DCWFDMaximumSubElements = 10
    }

    /// <summary>
    /// Uses the same numbering as DCWFDSubElementID, minus the count entry, so a value casts
    /// between the two enums unchanged.
    /// </summary>
    public enum WFDIPSubElementID
    {
        DeviceInformation = 0,
        AssociatedBSSID = 1,
        AudioFormats = 2,
        VideoFormats = 3,
        VideoFormats3D = 4,
        ContentProtection = 5,
        CoupledSinkInfoSubelement = 6,
        ExtendedCapability = 7,
        LocalIPAddress = 8,
        SessionInformation = 9
    }

    public enum DDStatus { DD_Success, DD_Error, DD_ServerNotFound, DD_ConnectWithOtherDevice }

    public enum DDState { NotInited, CommandPending, SessionStarted, StreamStared, SessionClosing }

    public enum DDEventType { DD_Event_Invalid, DD_Event_Open_Complete, DD_Event_Close_Complete, DD_Event_Play_Complete, DD_Event_Stop_Complete, DD_Event_Closing }

    public enum DDSessionMgmtType { DD_SessionMgmt_RTSP, DD_SessionInvalid }

    public enum DDVideoEncoderType { DD_VideoEncoder_MPEG2, DD_VideoInvalid }

    public enum DDAudioEncoderType { DD_AudioEncoder_AC3, DD_AudioInvalid }

    public enum DDTransportType { DD_Transport_UDP, DD_TransportInvalid }
}
