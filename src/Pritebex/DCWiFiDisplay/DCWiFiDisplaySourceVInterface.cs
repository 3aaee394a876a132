/*
 * Wraps one display-streaming server object behind a lazily created instance, and records which
 * device owns the session and what state the session is in. Each session, stream and capture-rect
 * command checks that the server was created and hooked, and refuses a caller other than the bound
 * device. The session and stream commands then set the state to CommandPending and call the
 * server, and a call that throws puts the earlier state back. The server reports the outcome later
 * through DirectDisplayEventHandler. That handler sets the final state and passes a DDEventArgs to
 * the handler given at StartSession, using the creating thread's dispatcher when there is one.
 */
using System;
using System.Diagnostics;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

namespace Pritebex.DCWiFiDisplay
{
    /// <summary>
    /// Set only by the constructor. Unless it is ServerInited, the session, stream and capture-rect
    /// commands and both filter-graph calls return without calling the server.
    /// </summary>
    enum DDServerState { DD_ServerState_ServerInited, DD_ServerState_ErrorOccured, DD_ServerNotFound };
    /// <summary>
    /// Virutal interface for rtsp server singleton
    /// </summary>
    class DDSourceVInterface : IDisposable
    {
        private static DDSourceVInterface instance { get; set; }
        /// <summary>
        /// The first read creates the instance, so the dispatcher it keeps belongs to the thread
        /// that made that read.
        /// </summary>
        public static DDSourceVInterface Instance {
            get
            {
                if (instance == null)
                    instance = new DDSourceVInterface();

                return instance;
            }
        }

        /// <summary>
        /// Makes the display server and takes its completion events, on the dispatcher of the
        /// creating thread when it has one.
        /// </summary>
        private DDSourceVInterface()
        {
            // FromThread gives null for a thread without a dispatcher. In that case the event
            // handler calls the session handler directly, on the thread that raised the event.
            _dispatcher = Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
            // If the server class cannot be created, the state becomes DD_ServerNotFound, the
            // server stays null and no event is hooked.
            try
            {
                _displayServer = new DirectDisplayServerLib.DirectDisplaySourceClass();
            }
            catch (Exception exp)
            {
                NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, exp.Message);
                _displayServer = null;
                _serverState = DDServerState.DD_ServerNotFound;
                return;
            }
            // If hooking the completion event fails, the server object stays, but the state is
            // ErrorOccured, which the commands treat the same as a missing server.
            try
            {
                _displayServer.DirectDisplayEvent += DirectDisplayEventHandler;
                _serverState = DDServerState.DD_ServerState_ServerInited;
            }
            catch (Exception exp)
            {
                NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, exp.Message);
                _serverState = DDServerState.DD_ServerState_ErrorOccured;
            }
        }

        /// <summary>
        /// Binds dev and copies the config into the server before starting the session. DD_Success
        /// only means the call was made; the outcome arrives later as Open_Complete, or as an
        /// OPEN_FAILED notice that unbinds the device. Returns DD_ConnectWithOtherDevice while a
        /// device with another address is bound, and DD_ServerNotFound when the server is not
        /// ready.
        /// </summary>
        public DDStatus StartSession(DCDisplayConfig config, DDEventHandler hdl, DCDisplayDevice dev)
        {
            DCDisplayDevice currentDevice;
            DDStatus ret = DDStatus.DD_Success;

            NativeWifi.traceSrc.TraceEvent(TraceEventType.Information, 0, "Start session called from API");
            if ((_serverState == DDServerState.DD_ServerState_ServerInited) && (_displayServer != null))
            {
                currentDevice = _currentDevice;
                // This check compares addresses, while the other commands compare references. So a
                // different DCDisplayDevice object with the same address passes here and rebinds
                // the session to itself.
                if ((currentDevice != null) && (!dev.Address.Equals(currentDevice.Address) && (_serverState == DDServerState.DD_ServerState_ServerInited)))
                {
                    return DDStatus.DD_ConnectWithOtherDevice;
                }
                else
                {
                    _currentDevice = dev;
                    _displayServer.ConfigFilePath = config.ConfigPath;
                    _displayServer.DestIpAddress = config.DestinationIp.ToString();
                    _displayServer.UIBCFeatureEnable = (config.UIBCEnabled) ? 1 : 0;

                    // A second destination that is neither null nor IPAddress.None turns on the
                    // coupled sink. Otherwise the sink is turned off and DestIpAddress2 keeps
                    // whatever value the server had.
                    if ((config.SecDestinationIp != null) && (!config.SecDestinationIp.Equals(System.Net.IPAddress.None)))
                    {
                        _displayServer.CoupledSinkEnable = 1;
                        _displayServer.DestIpAddress2 = config.SecDestinationIp.ToString();
                    }
                    else
                    {
                        _displayServer.CoupledSinkEnable = 0;
                    }

                    // A null source address leaves the server's earlier SourceIpAddress in place.
                    if (config.SourceIp != null)
                    {
                        _displayServer.SourceIpAddress = config.SourceIp.ToString();
                    }

                    _displayServer.RtspPort = config.Port;
                    // A value outside the range from the first listed member up to, but not
                    // including, the Invalid member is skipped, and the server keeps its previous
                    // setting. The encoder and transport checks below follow the same rule.
                    if ((config.SessionMgmtType >= DDSessionMgmtType.DD_SessionMgmt_RTSP) && (config.SessionMgmtType < DDSessionMgmtType.DD_SessionInvalid))
                    {
                        _displayServer.SessionManagementType = config.SessionMgmtType;
                    }
                    if ((config.VideoEncoderType >= DDVideoEncoderType.DD_VideoEncoder_MPEG2) && (config.VideoEncoderType < DDVideoEncoderType.DD_VideoInvalid))
                    {
                        _displayServer.VideoEncoderType = config.VideoEncoderType;
                    }
                    if (config.VideoEncoderHwAccelEnable)
                    {
                        _displayServer.VideoEncoderHwAccelEnable = 1;
                    }
                    else
                    {
                        _displayServer.VideoEncoderHwAccelEnable = 0;
                    }
                    if ((config.AudioEncoderType >= DDAudioEncoderType.DD_AudioEncoder_AC3) && (config.AudioEncoderType < DDAudioEncoderType.DD_AudioInvalid))
                    {
                        _displayServer.AudioEncoderType = config.AudioEncoderType;
                    }
                    if ((config.TransportType >= DDTransportType.DD_Transport_UDP) && (config.TransportType < DDTransportType.DD_TransportInvalid))
                    {
                        _displayServer.TransportType = config.TransportType;
                    }
                    DirectDisplayServerLib.tag_dds_rect captureRect = _displayServer.CaptureRect;
                    captureRect.bottom = config.DisplayCaptureRect.Bottom;
                    captureRect.left = config.DisplayCaptureRect.Left;
                    captureRect.right = config.DisplayCaptureRect.Right;
                    captureRect.top = config.DisplayCaptureRect.Top;
                    _displayServer.CaptureRect = captureRect;
                    // Saving prevState lets a throwing StartSession put the state back. The catch
                    // also unbinds the device, so another device can start afterwards.
                    var prevState = _state;
                    try
                    {
                        // Each start hands the events to its own handler alone, so handlers of
                        // earlier starts get no more events.
                        ProcessDDEvent = hdl;
                        _state = DDState.CommandPending;
                        // CommandPending lasts until DirectDisplayEventHandler gets the matching
                        // complete or failed notice.
                        _displayServer.StartSession();
                    }
                    catch (Exception exp)
                    {
                        ret = DDStatus.DD_Error;
                        _state = prevState;
                        NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, exp.Message);
                        _currentDevice = null;
                    }
                    return ret;
                }
            }
            return DDStatus.DD_ServerNotFound;
        }

        /// <summary>
        /// Unbinds the device and sets _closePending before calling the server. This keeps the
        /// termination notice that follows the stop from being reported as a closing started by the
        /// other side. If the call throws, the state, the bound device and the flag are all put
        /// back.
        /// </summary>
        public DDStatus StopSession(DCDisplayDevice dev)
        {
            DCDisplayDevice currentDevice;
            DDStatus ret = DDStatus.DD_Success;

            NativeWifi.traceSrc.TraceEvent(TraceEventType.Information, 0, "Stop session called from API");
            var prevState = _state;
            if ((_serverState == DDServerState.DD_ServerState_ServerInited) && (_displayServer != null))
            {
                currentDevice = _currentDevice;
                // When no device is bound, any caller is accepted; otherwise only the very same
                // object is accepted.
                if ((currentDevice != null) && (dev != currentDevice))
                {
                    return DDStatus.DD_ConnectWithOtherDevice;
                }
                else
                {
                    try
                    {
                        // Because the device is unbound before the call, CurrentState returns
                        // NotInited for it right away, even though _state is CommandPending.
                        _currentDevice = null;
                        _state = DDState.CommandPending;
                        _closePending = true;
                        NativeWifi.traceSrc.TraceEvent(TraceEventType.Information, 0, "Stop session call begain, wait to end.");
                        _displayServer.StopSession();
                        NativeWifi.traceSrc.TraceEvent(TraceEventType.Information, 0, "Stop session call end");
                    }
                    catch (Exception exp)
                    {
                        _state = prevState;
                        _currentDevice = currentDevice;
                        _closePending = false;
                        ret = DDStatus.DD_Error;
                        NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, exp.Message);
                    }
                    return ret;
                }
            }
            return DDStatus.DD_ServerNotFound;
        }

        /// <summary>
        /// Asks the server to play. A server that is not ready gives DD_Error here rather than
        /// DD_ServerNotFound. Later, PLAY_COMPLETE sets StreamStared and PLAY_FAILED sets
        /// SessionStarted back.
        /// </summary>
        public DDStatus StartStream(DCDisplayDevice dev)
        {
            DCDisplayDevice currentDevice;
            DDStatus ret = DDStatus.DD_Success;
            var prevState = _state;

            NativeWifi.traceSrc.TraceEvent(TraceEventType.Information, 0, "Start stream called from API");
            if ((_serverState == DDServerState.DD_ServerState_ServerInited) && (_displayServer != null))
            {
                currentDevice = _currentDevice;
                if ((currentDevice != null) && (dev != currentDevice))
                {
                    return DDStatus.DD_ConnectWithOtherDevice;
                }
                else
                {
                    try
                    {
                        _state = DDState.CommandPending;
                        _displayServer.Play();
                    }
                    catch (Exception exp)
                    {
                        ret = DDStatus.DD_Error;
                        _state = prevState;
                        NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, exp.Message);
                    }
                    return ret;
                }
            }
            return DDStatus.DD_Error;
        }

        /// <summary>
        /// Asks the server to stop streaming, and gives DD_Error when the server is not ready.
        /// STOP_COMPLETE returns the state to SessionStarted, and STOP_FAILED sets StreamStared
        /// back.
        /// </summary>
        public DDStatus StopStream(DCDisplayDevice dev)
        {
            DCDisplayDevice currentDevice;
            DDStatus ret = DDStatus.DD_Success;
            var prevState = _state;

            NativeWifi.traceSrc.TraceEvent(TraceEventType.Information, 0, "Stop stream called from API");
            if ((_serverState == DDServerState.DD_ServerState_ServerInited) && (_displayServer != null))
            {
                currentDevice = _currentDevice;
                if ((currentDevice != null) && (dev != currentDevice))
                {
                    return DDStatus.DD_ConnectWithOtherDevice;
                }
                else
                {
                    try
                    {
                        _state = DDState.CommandPending;
                        _displayServer.Stop();
                    }
                    catch (Exception exp)
                    {
                        ret = DDStatus.DD_Error;
                        _state = prevState;
                        NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, exp.Message);
                    }
                    return ret;
                }
            }
            return DDStatus.DD_Error;
        }

        /// <summary>
        /// Builds a new rect from the four sides and assigns it to the server, leaving _state
        /// untouched. Both capture-rect notices reach the handler as DD_Event_Invalid and change no
        /// state.
        /// </summary>
        public DDStatus SetCapRect(DCDisplayCapRect rect, DCDisplayDevice dev)
        {
            DCDisplayDevice currentDevice;
            DDStatus ret = DDStatus.DD_Success;

            NativeWifi.traceSrc.TraceEvent(TraceEventType.Information, 0, "SetCapRect called from API");
            
            if ((_serverState == DDServerState.DD_ServerState_ServerInited) && (_displayServer != null))
            {
                currentDevice = _currentDevice;
                if ((currentDevice != null) && (dev != currentDevice))
                {
                    return DDStatus.DD_ConnectWithOtherDevice;
                }
                else
                {
                    try
                    {
                        DirectDisplayServerLib.tag_dds_rect theCaptureRect =new DirectDisplayServerLib.tag_dds_rect();
                        theCaptureRect.top = rect.Top;
                        theCaptureRect.left = rect.Left;
                        theCaptureRect.right = rect.Right;
                        theCaptureRect.bottom = rect.Bottom;
                        _displayServer.CaptureRect = theCaptureRect;
                    }
                    catch (Exception exp)
                    {
                        ret = DDStatus.DD_Error;
                        NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, exp.Message);
                    }
                    return ret;
                }
            }
            return DDStatus.DD_ServerNotFound;
        }

        /// <summary>
        /// Deletes any existing view first and ignores a failure there, then creates a new one. A
        /// failure to create is only traced, so the result is DD_Success whenever the server was
        /// ready.
        /// </summary>
        public DDStatus OpenFilterGraphView()
        {
            try
            {
                if ((_serverState == DDServerState.DD_ServerState_ServerInited) && (_displayServer != null))
                {
                    _displayServer.DeleteFilterGraphView();
                }
                else
                {
                    return DDStatus.DD_ServerNotFound;
                }
            }
            catch (Exception)
            {
            }
            try
            {
                _displayServer.CreateFilterGraphView();
            }
            catch (Exception exp)
            {
                NativeWifi.traceSrc.TraceEvent(TraceEventType.Error, 0, exp.Message);
            }
            return DDStatus.DD_Success;
        }
        /// <summary>
        /// A failed delete is ignored, so the result is DD_Success whenever the server was ready.
        /// </summary>
        public DDStatus CloseFilterGraphView()
        {
            try
            {
                if ((_serverState == DDServerState.DD_ServerState_ServerInited) && (_displayServer != null))
                {
                    _displayServer.DeleteFilterGraphView();
                }
                else
                {
                    return DDStatus.DD_ServerNotFound;
                }
            }
            catch (Exception)
            {
            }
            return DDStatus.DD_Success;
        }

        public DDServerState ServerState
        {
            get { return _serverState; }
        }

        /// <summary>
        /// Returns NotInited for any device other than the bound one. With no device bound, passing
        /// null returns the actual _state.
        /// </summary>
        public DDState CurrentState(DCDisplayDevice dev)
        {
            if(dev!=_currentDevice)
                return DDState.NotInited;
            return _state;
        }

        /// <summary>
        /// Runs on whichever thread the server raises the event on. It updates _state first, then
        /// delivers a DDEventArgs holding the mapped event type and the hresult. Every notice is
        /// delivered, including failures and unmapped ones, which keep the type DD_Event_Invalid.
        /// </summary>
        private void DirectDisplayEventHandler(
            string sessionId,
            DirectDisplayServerLib.tag_dds_event evnt,
            UInt32 hresult)
        {
            DDEventType eventType = DDEventType.DD_Event_Invalid;

            NativeWifi.traceSrc.TraceEvent(TraceEventType.Information, 0, "DirectDisplayEventHandler:" + evnt.ToString());
            
            switch (evnt)
            {
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SESSION_OPEN_COMPLETE:
                    eventType = DDEventType.DD_Event_Open_Complete;
                    _state = DDState.SessionStarted;
                    break;
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SESSION_CLOSE_COMPLETE:
                    // Close completion clears _closePending. A termination notice that arrives
                    // after it is therefore reported as a closing.
                    eventType = DDEventType.DD_Event_Close_Complete;
                    _closePending = false;
                    _state = DDState.NotInited;
                    break;
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SESSION_PLAY_COMPLETE:
                // Both play variants produce one Play_Complete event, and the two stop variants
                // below likewise produce one Stop_Complete.
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SESSION_PLAY_FORWARD_COMPLETE:
                    eventType = DDEventType.DD_Event_Play_Complete;
                    _state = DDState.StreamStared;
                    break;
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SESSION_STOP_COMPLETE:
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SESSION_STOP_REVERSE_COMPLETE:
                    eventType = DDEventType.DD_Event_Stop_Complete;
                    _state = DDState.SessionStarted;
                    break;
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SESSION_FINALIZE_COMPLETE:
                    break;
                // A failed command leaves the state it was given in; a session that did not open
                // binds no device.
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SESSION_OPEN_FAILED:
                    _state = DDState.NotInited;
                    _currentDevice = null;
                    break;
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SESSION_PLAY_FAILED:
                    _state = DDState.SessionStarted;
                    break;
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SESSION_STOP_FAILED:
                    _state = DDState.StreamStared;
                    break;
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SESSION_FINALIZE_FAILED:
                    break;
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_GET_PARAMS_COMPLETE:
                    break;
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_GET_PARAMS_FAILED:
                    break;
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SESSION_TERMINATED_COMPLETE:
                    break;
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SESSION_TERMINATED_FAILED:
                    break;
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SET_CAPTURE_RECT_COMPLETE:
                    break;
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SET_CAPTURE_RECT_FAILED:
                    break;
                // A termination notice counts as a closing only while no StopSession is pending.
                // The flag is cleared either way. Example: after StopSession, the first notice is
                // absorbed and a second notice is reported as DD_Event_Closing.
                case DirectDisplayServerLib.tag_dds_event.DDS_EVENT_SESSION_TERMINATED_IND:
                    if (_closePending != true)
                    {
                        eventType = DDEventType.DD_Event_Closing;
                        _state = DDState.SessionClosing;
                    }
                    _closePending = false;
                    break;
            }

            DDEventArgs args = new DDEventArgs(eventType, hresult);

            // With a dispatcher, delivery is queued at Send priority on the dispatcher's thread
            // and this method returns at once. Without one, the handler runs synchronously before
            // this method returns.
            if(_dispatcher!=null)
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Send, new DDEventHandler(_ddEventHandler), args);
            }
            else
            {
                if (ProcessDDEvent != null)
                    ProcessDDEvent(args);
            }

        }

        /// <summary>
        /// Reads ProcessDDEvent when the queued call runs, not when it was queued. So an event
        /// queued before a later StartSession is delivered to the new handler.
        /// </summary>
        private void _ddEventHandler(DDEventArgs args)
        {
            if (ProcessDDEvent != null)
                ProcessDDEvent(args);
        }

        /// <summary>
        /// Null when creating the server failed; _serverState then says DD_ServerNotFound.
        /// </summary>
        DirectDisplayServerLib.DirectDisplaySourceClass _displayServer;
        DDServerState _serverState;
        public Dispatcher _dispatcher;
        /// <summary>
        /// The device the session is bound to. Null lets any device issue commands.
        /// </summary>
        DCDisplayDevice _currentDevice=null;
        /// <summary>
        /// Each command sets CommandPending, and the event handler replaces it with the outcome.
        /// </summary>
        DDState _state = DDState.NotInited;
        /// <summary>
        /// True from StopSession until close completion or the next termination notice, whichever
        /// comes first.
        /// </summary>
        bool _closePending = false;

        /// <summary>
        /// Public, so other code may add handlers, but the next StartSession replaces all of them
        /// with its own handler.
        /// </summary>
        public event DDEventHandler ProcessDDEvent;

        protected virtual void Dispose(bool bDisposing)
        {
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
