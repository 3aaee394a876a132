// Stand-in for the Wi-Fi Display RTSP/encoder source server COM server (DirectDisplayServerLib).
// No video is captured or sent: it keeps the session settings and walks the session through its
// states, completing each command asynchronously through DirectDisplayEvent. The sink is the station
// that the DHCP stand-in leased the destination address to; with none, the open fails. The sink
// ends the session from its side (DDS_EVENT_SESSION_TERMINATED_IND, once) when it leaves the air or
// stops being a Wi-Fi Display peer; the server keeps that session until its caller stops it.
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Pritebex.DCWiFiDisplay;

namespace DirectDisplayServerLib
{
    public struct tag_dds_rect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    public enum tag_dds_event
    {
        DDS_EVENT_SESSION_OPEN_COMPLETE,
        DDS_EVENT_SESSION_OPEN_FAILED,
        DDS_EVENT_SESSION_PLAY_COMPLETE,
        DDS_EVENT_SESSION_PLAY_FORWARD_COMPLETE,
        DDS_EVENT_SESSION_PLAY_FAILED,
        DDS_EVENT_SESSION_STOP_COMPLETE,
        DDS_EVENT_SESSION_STOP_REVERSE_COMPLETE,
        DDS_EVENT_SESSION_STOP_FAILED,
        DDS_EVENT_SESSION_CLOSE_COMPLETE,
        DDS_EVENT_SESSION_FINALIZE_COMPLETE,
        DDS_EVENT_SESSION_FINALIZE_FAILED,
        DDS_EVENT_GET_PARAMS_COMPLETE,
        DDS_EVENT_GET_PARAMS_FAILED,
        DDS_EVENT_SESSION_TERMINATED_COMPLETE,
        DDS_EVENT_SESSION_TERMINATED_FAILED,
        DDS_EVENT_SET_CAPTURE_RECT_COMPLETE,
        DDS_EVENT_SET_CAPTURE_RECT_FAILED,
        DDS_EVENT_SESSION_TERMINATED_IND
    }

    public delegate void _IDirectDisplaySourceEvents_DirectDisplayEventEventHandler(string sessionId, tag_dds_event evnt, UInt32 hresult);

    public class DirectDisplaySourceClass
    {
        const uint S_OK = 0;
        readonly object sync = new object();
        Task last = Task.FromResult(0);
        string session;
        byte[] sink;
        bool closing;
        bool playing;
        bool filterGraphView;

        public string ConfigFilePath { get; set; }
        public string DestIpAddress { get; set; }
        public string DestIpAddress2 { get; set; }
        public string SourceIpAddress { get; set; }
        public int UIBCFeatureEnable { get; set; }
        public int CoupledSinkEnable { get; set; }
        public int VideoEncoderHwAccelEnable { get; set; }
        public uint RtspPort { get; set; }
        public DDSessionMgmtType SessionManagementType { get; set; }
        public DDVideoEncoderType VideoEncoderType { get; set; }
        public DDAudioEncoderType AudioEncoderType { get; set; }
        public DDTransportType TransportType { get; set; }
        public tag_dds_rect CaptureRect { get; set; }

        public event _IDirectDisplaySourceEvents_DirectDisplayEventEventHandler DirectDisplayEvent;

        public DirectDisplaySourceClass()
        {
            RtspPort = 7236;
            Air.Changed += () =>
            {
                lock (sync)
                {
                    if (session == null || closing || sink == null || Air.Peers.Any(p => p.wfd != null && p.iface.SequenceEqual(sink)))
                        return;
                    closing = true;
                    Complete(tag_dds_event.DDS_EVENT_SESSION_TERMINATED_IND, () => { });
                }
            };
        }

        // Runs the state change and raises the event after the call has returned, in call order.
        void Complete(tag_dds_event e, Action change)
        {
            lock (sync)
            {
                last = last.ContinueWith(t =>
                {
                    string id;
                    lock (sync)
                    {
                        id = session;
                        change();
                    }
                    var h = DirectDisplayEvent;
                    if (h != null)
                        h(id ?? "", e, S_OK);
                });
            }
        }

        public void StartSession()
        {
            IPAddress dest;
            if (session != null)
                throw new InvalidOperationException("A session is open");
            if (!IPAddress.TryParse(DestIpAddress ?? "", out dest) || RtspPort == 0 || RtspPort > 65535)
                throw new ArgumentException("Invalid sink address " + DestIpAddress + ":" + RtspPort);
            session = Guid.NewGuid().ToString();
            sink = DCDhcpServiceLib.DcDhcpServerClass.LeasedTo(dest.ToString());
            closing = false;
            if (sink == null)
                Complete(tag_dds_event.DDS_EVENT_SESSION_OPEN_FAILED, () => session = null);
            else
                Complete(tag_dds_event.DDS_EVENT_SESSION_OPEN_COMPLETE, () => { });
        }

        public void Play()
        {
            if (session == null)
                throw new InvalidOperationException("No session");
            Complete(tag_dds_event.DDS_EVENT_SESSION_PLAY_COMPLETE, () => playing = true);
        }

        public void Stop()
        {
            if (session == null || !playing)
                throw new InvalidOperationException("Not streaming");
            Complete(tag_dds_event.DDS_EVENT_SESSION_STOP_COMPLETE, () => playing = false);
        }

        public void StopSession()
        {
            if (session == null)
                throw new InvalidOperationException("No session");
            closing = true;
            Complete(tag_dds_event.DDS_EVENT_SESSION_CLOSE_COMPLETE, () => { session = null; playing = false; });
        }

        public void CreateFilterGraphView()
        {
            if (filterGraphView)
                throw new InvalidOperationException("The view is open");
            filterGraphView = true;
        }

        public void DeleteFilterGraphView()
        {
            if (!filterGraphView)
                throw new InvalidOperationException("No view");
            filterGraphView = false;
        }
    }
}
