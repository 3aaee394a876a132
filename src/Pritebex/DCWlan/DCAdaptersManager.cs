using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;

namespace Pritebex.DCWlan
{
    // Summary:
    //     Provides the base class for derived tasks that will manage all the available
    //     wireless adapters.
    [ComSourceInterfaces(typeof(IBroadCastEvents))]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public partial class DCAdaptersManager : Component
    {
        // Fields
        private Container components = null;
        private ObservableCollection<DCAdapter> _adapters;
        private Dispatcher _dispatcher;
        private ReadOnlyObservableCollection<DCAdapter> _ras;

        // Summary:
        //     Construct a new DCAdaptersManager object with the given container.
        //
        // Parameters:
        //   container:
        //     The container object for this DCAdaptersManager object.
        public DCAdaptersManager(IContainer container)
            : this()
        {
            // The manager is built as by the constructor without arguments; the flag is set only
            // after Add succeeds, so the finally block disposes the component whenever it throws.
            bool flag = false;
            try
            {
                container.Add(this);
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    base.Dispose(true);
                }
            }
        }

        // Summary:
        //     Construct a new DCAdaptersManager object with no arguments.
        public DCAdaptersManager()
        {
            bool flag = false;
            try
            {
                InitializeComponent();
                // Captures the dispatcher of the constructing thread; FromThread gives null when
                // that thread has none, and then adapter events are raised directly on the calling
                // thread.
                _dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
                _adapters = new ObservableCollection<DCAdapter>();
                // A null result leaves the collection empty instead of failing construction.
                DCAdapter[] adaptersArray = FindAllSupportedAdapters();
                int index = 0;
                if (adaptersArray != null)
                {
                    while (index < adaptersArray.Length)
                    {
                        _adapters.Add(adaptersArray[index]);
                        index++;
                    }
                }
                // Clients get a read-only view over the same collection, so later adds and removes
                // on the dispatcher thread show through without handing out write access.
                _ras = new ReadOnlyObservableCollection<DCAdapter>(_adapters);
                // Registration is last: if another manager is already registered it throws, and
                // the finally block disposes this one.
                this.RegisterForWlanEvents();
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    base.Dispose(true);
                }
            }
        }

        // Summary:
        //     Opens every supported wireless interface of the system as a DCAdapter; an interface
        //     that cannot be opened is left out.
        private unsafe DCAdapter[] FindAllSupportedAdapters()
        {
            _WLAN_INTERFACE_INFO[] list;
            uint err = Wlanapi.WlanEnumInterfaces(NativeWifi.GetWlanHandle(), null, out list);
            if (err != 0)
            {
                throw new DCException(new StringWlanError(err));
            }
            List<DCAdapter> adapters = new List<DCAdapter>();
            foreach (_WLAN_INTERFACE_INFO i in list)
            {
                if (DCAdapterImpl.IsAdapterSupported(i.strInterfaceDescription, i.InterfaceGuid))
                {
                    try
                    {
                        adapters.Add(new DCAdapterImpl(i.strInterfaceDescription, i.InterfaceGuid));
                    }
                    catch (DCException e)
                    {
                        NativeWifi.traceSrc.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0, "Adapter {0} not opened: {1}", i.strInterfaceDescription, e.Message);
                    }
                }
            }
            return adapters.ToArray();
        }

        // Summary:
        //     Performs the work of disposing of the WiFi adapters managed by this class.
        private void FreeComponents()
        {
            if (_adapters != null)
            {
                foreach (DCAdapter adapter in _adapters)
                {
                    adapter.wlanInterface.Dispose();
                }
            }
            // Only the registered manager owns the wlan client; a manager refused for being the
            // second one leaves it to the first.
            if (NativeWifi.UnRegisterWlanEvents(this))
            {
                NativeWifi.ReleaseWlanHandle();
            }

            if (this.components != null)
            {
                this.components.Dispose();
            }
        }

        // Summary:
        //     Initializes the component for use.
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        // Summary:
        //     Registers this object to receive WiFi adapter events.
        private void RegisterForWlanEvents()
        {
            // Only one manager can hold the event registration at a time; a second one gets false
            // here.
            if (!NativeWifi.RegisterWlanEvents(this))
            {
                throw new DCException("Cannot regist for events, manager already exists!");
            }
        }

        // Summary:
        //     Occurs whenever a broadcast event is detected.
        private DCEventHandler _broadcastEvent;
        public event DCEventHandler BroadcastEvent
        {
            // Synchronized locks on this instance so concurrent add and remove calls cannot lose a
            // handler.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _broadcastEvent = (DCEventHandler)Delegate.Combine(_broadcastEvent, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _broadcastEvent = (DCEventHandler)Delegate.Remove(_broadcastEvent, value);
            }
        }
        protected void raise_BroadcastEvent(object sender, DCEventArgs args)
        {
            // Copying to a local first means a handler removed on another thread between the null
            // test and the call cannot cause a null reference.
            DCEventHandler handler = _broadcastEvent;
            if (handler != null)
                handler(sender, args);
        }


        // Summary:
        //     Gets all the DC adapters as a DCAdapter array.
        public DCAdapter[] m_adapters
        {
            get
            {
                // Runs a fresh enumeration on every read instead of returning the cached
                // collection.
                return this.FindAllSupportedAdapters();
            }
        }

        // Summary:
        //     Gets all the wireless adapters.
        public ReadOnlyObservableCollection<DCAdapter> wlanAdapters
        {
            get
            {
                return _ras;
            }
        }

        // Summary:
        //     Internal method to raise the device connect event.
        internal void RaiseDCEvent(Guid id, DCEventType type, object description)
        {
            DCEventArgs args = new DCEventArgs(type, description);
            // Arrival and removal change the observable collection, so they are marshalled to the
            // owning dispatcher; all other events, or every event when there is no dispatcher, are
            // raised directly on the calling thread.
            if (_dispatcher != null)
            {
                if ((type == DCEventType.DC_Event_AdapterArrival) || (type == DCEventType.DC_Event_AdapterRemove))
                {
                    DCAdapterEventArgs dcArgs = new DCAdapterEventArgs(id, args);
                    // BeginInvoke queues the call and returns at once, so the collection changes
                    // later, on the dispatcher thread.
                    _dispatcher.BeginInvoke(DispatcherPriority.Normal, new MyWpfEventHandler(_AdapterEventHandler), dcArgs);
                    return;
                }
            }
            raise_BroadcastEvent(this, args);
        }

        // Delegates
        public delegate void MyWpfEventHandler(DCAdapterEventArgs arg);

        // Summary:
        //     Internal method to handle an adapter event.
        //
        // Parameters:
        //   arg:
        //     A DCAdapterEventArgs object describing the event.
        internal void _AdapterEventHandler(DCAdapterEventArgs arg)
        {
            int i;
            switch (arg.type)
            {
                case DCEventType.DC_Event_AdapterArrival:
                    // Enumerates again instead of building an adapter from the event, and only the
                    // entry whose guid matches the event is added, at most once.
                    DCAdapter[] found = this.FindAllSupportedAdapters();
                    
                    i = 0;
                    if (found != null)
                    {
                        while (i < found.Length)
                        {
                            // add only if its not already there.
                            // There could be a race condition between FindAllSupportedAdapters()
                            // and the events we registered.
                            if (_adapters.Contains(found[i]) == false)
                            {
                                if (found[i].guid == arg.adapterId)
                                {
                                    _adapters.Add(found[i]);
                                    break;
                                }
                            }
                            i++;
                        }
                    }
                    break;

                case DCEventType.DC_Event_AdapterRemove:
                    i = 0;
                    // Removes only the first entry with the matching guid; an unknown guid leaves
                    // the collection unchanged but the event is still raised.
                    if (i < _adapters.Count)
                    {
                        do
                        {
                            if (_adapters[i].guid == arg.adapterId)
                            {
                                _adapters.RemoveAt(i);
                                break;
                            }
                            i++;
                        }
                        while (i < _adapters.Count);
                    }
                    break;
            }
            // Raised for both cases after the collection has been updated, so handlers see the new
            // state.
            raise_BroadcastEvent(this, arg);
		}

        // Summary:
        //     Releases managed resources, including Disposes of the components within
        //     container, if Dispose is true.
        //
        // Parameters:
        //   bDisposing:
        //     true to release both managed and unmanaged resources; false to release
        //     only unmanaged resources.
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.I1)] bool bDisposing)
        {
            // Frees the wlan handle and child components first; base.Dispose runs in finally even
            // if that throws, and the return skips the unmanaged-only path.
            if (bDisposing)
            {
                try
                {
                    this.FreeComponents();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            base.Dispose(false);
        }
    }

}
