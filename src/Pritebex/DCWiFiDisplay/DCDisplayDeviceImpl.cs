/*
 * Stands for one display device and passes each session, stream, capture-rect and state call to
 * the shared DDSourceVInterface instance, along with itself. That instance uses the device it is
 * given to check that the call comes from the device it is bound to. The two filter-graph view
 * calls pass no device, so no such check applies to them.
 */
using System.Windows;
using Pritebex.DCWlan;

namespace Pritebex.DCWiFiDisplay
{
    class DCDisplayDeviceImpl : DCDeviceImpl, DCDisplayDevice
    {
        #region DCDisplayDevice Members

        public virtual DDStatus StartSession(DCDisplayConfig config, DDEventHandler hdl)
        {
            return DDSourceVInterface.Instance.StartSession(config, hdl, this);
        }

        public virtual DDStatus StopSession()
        {
            return DDSourceVInterface.Instance.StopSession(this);
        }

        public virtual DDStatus StartStream()
        {
            return DDSourceVInterface.Instance.StartStream(this);
        }

        public virtual DDStatus StopStream()
        {
            return DDSourceVInterface.Instance.StopStream(this);
        }

        public virtual DDStatus SetCaptureRect(DCDisplayCapRect capRect)
        {
            return DDSourceVInterface.Instance.SetCapRect(capRect, this);
        }
       
        public virtual DDStatus OpenFilterGraphView()
        {
            return DDSourceVInterface.Instance.OpenFilterGraphView();
        }
        public virtual DDStatus CloseFilterGraphView()
        {
            return DDSourceVInterface.Instance.CloseFilterGraphView();
        }

        public virtual DDState CurrentState 
        {
            get { return DDSourceVInterface.Instance.CurrentState(this); }
        }

        #endregion

        /// <summary>
        /// The base constructor takes the given device's MAC address, and the name and friendly
        /// name are copied from that same device.
        /// </summary>
        public DCDisplayDeviceImpl(DCDevice dcd)
            : base(dcd.macAddress)
        {
            name = dcd.name;
            friendlyName = dcd.friendlyName;
        }

        public DCDisplayDeviceImpl(System.Net.NetworkInformation.PhysicalAddress a)
            : base(a)
        {
        }
    }
}
