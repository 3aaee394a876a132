/*
 * Holds the values a display session is started with: a capture rectangle, a read-only
 * configuration that the server wrapper copies into the server at StartSession, and the event
 * arguments delivered to the session handler.
 */
using System;
using System.Net;
using System.Windows;

namespace Pritebex.DCWiFiDisplay
{
    /// <summary>
    /// The sides are stored as given, with no required order between them. The constructor without
    /// arguments leaves all four at zero.
    /// </summary>
    public class DCDisplayCapRect
    {
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;

        /// <summary>
        /// Takes the sides in the order left, right, top, bottom. For example, (0, 1920, 0, 1080)
        /// covers a 1920 by 1080 area starting at the origin.
        /// </summary>
        public DCDisplayCapRect(int left, int right, int top, int bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }

        public DCDisplayCapRect()
        {
        }
    }

    public class DCDisplayConfig
    {
        /// <summary>
        /// Keeps each value as given, except the capture rect, which is copied into a new
        /// DCDisplayCapRect so later changes to the caller's rect do not reach this config. A null
        /// capRect throws NullReferenceException. A secDestIp of null or IPAddress.None leaves the
        /// coupled sink off at StartSession.
        /// </summary>
        public DCDisplayConfig(string configPath, IPAddress destIp, IPAddress sourceIp, IPAddress secDestIp, 
                uint port,
                DDSessionMgmtType sessionMgmtType,
                DDVideoEncoderType videoEncodeType,
                bool videoEncoderHwAccelEnable,
                bool uibcEnabled,
                DDAudioEncoderType audioEncodeType,
                DDTransportType transportType,
                DCDisplayCapRect capRect)
        {
            _configPath = configPath;
            _destIp = destIp;
            _sourceIp = sourceIp;
            _secDestIp = secDestIp;
            _port = port;
            _sessionMgmtType = sessionMgmtType;
            _videoEncodeType = videoEncodeType;
            _videoEncoderHwAccelEnable = videoEncoderHwAccelEnable;
            _uibcEnabled = uibcEnabled;
            _audioEncodeType = audioEncodeType;
            _transportType = transportType;
            _capRect = new DCDisplayCapRect(capRect.Left, capRect.Right, capRect.Top, capRect.Bottom);
        }

        public string ConfigPath { get { return _configPath; } }
        public IPAddress DestinationIp { get { return _destIp; } }
        public IPAddress SourceIp { get { return _sourceIp; } }
        public IPAddress SecDestinationIp { get { return _secDestIp; } }
        public uint Port { get { return _port; } }
        public DDSessionMgmtType SessionMgmtType { get { return _sessionMgmtType; } }
        public DDVideoEncoderType VideoEncoderType { get { return _videoEncodeType; } }
        public bool VideoEncoderHwAccelEnable { get { return _videoEncoderHwAccelEnable; } }
        public bool UIBCEnabled { get { return _uibcEnabled; } }
        public DDAudioEncoderType AudioEncoderType { get { return _audioEncodeType; } }
        public DDTransportType TransportType { get { return _transportType; } }
        /// <summary>
        /// Returns the stored rect itself, so changing its sides changes this config.
        /// </summary>
        public DCDisplayCapRect DisplayCaptureRect { get { return _capRect; } }

        private string _configPath;
        private IPAddress _destIp;
        private IPAddress _sourceIp;
        private IPAddress _secDestIp;
        private uint _port;
        private DDSessionMgmtType _sessionMgmtType;
        private DDVideoEncoderType _videoEncodeType;
        private bool _videoEncoderHwAccelEnable;
        private bool _uibcEnabled;
        private DDAudioEncoderType _audioEncodeType;
        private DDTransportType _transportType;
        private DCDisplayCapRect _capRect;       
    }

    /// <summary>
    /// Data and Result are internal, so handlers outside the assembly see only Type. The server
    /// wrapper passes the event's hresult as Data, boxed as a UInt32.
    /// </summary>
    public class DDEventArgs : EventArgs
    {
        public DDEventType Type { get { return _type; } }
        internal DDEventArgs(DDEventType type, object data)
        {
            _type = type;
            _data = data;
        }
        internal object Data { get { return _data; } }
        internal object Result { get { return _result; } set { _result = value; } }

        private DDEventType _type;
        private object _data;
        private object _result;
    }
}
