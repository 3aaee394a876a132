/*
 * Holds the identity and capability flags of one wireless adapter, and creates a DCWlanVInterface
 * for that adapter's GUID as soon as it is constructed. If that adapter cannot be opened, the
 * exception comes out of this constructor. The vInterface, supportDC and type flags are only
 * stored and returned here; callers set them.
 */
using System;
using System.Runtime.InteropServices;

namespace Pritebex.DCWlan
{
    internal partial class DCAdapterImpl : DCAdapter
    {
        private string _name; //adapter name
        private Guid _guid; // adapter GUID
        private bool _vInterface; // v-interface adapter
        private bool _supportDC;  // adapter supports display connection
        private DCMode _type; // adapter type DC_Client/DC_Host/DC_P2P/DC_NoConnection
        private DCWlanVInterface _wlanInterface;

        public DCAdapterImpl(string desc, Guid guid)
        {
            _name = desc;
            _guid = guid;
            // The interface is opened right away. The DCWlanVInterface(Guid) constructor throws a
            // DCException when no ready adapter is found, so a DCAdapterImpl never exists for an
            // adapter that cannot be opened.
            _wlanInterface = new DCWlanVInterface(_guid);
        }

        /// <summary>
        /// Every wireless adapter is supported but the virtual adapter of the hosted network.
        /// </summary>
        public static bool IsAdapterSupported(string desc, Guid id)
        {
            // Each test short-circuits. An empty GUID or a null description returns false before
            // Contains runs, so a null desc never reaches Contains. Any description containing the
            // hosted network's virtual miniport text is rejected.
            return id != Guid.Empty && desc != null && !desc.Contains("Microsoft Virtual WiFi Miniport Adapter");
        }

        public virtual bool IsAdapterSupported()
        {
            // Both arguments come from this instance's constructor arguments, so the answer
            // depends only on what the adapter was created with.
            Guid id = guid;
            return IsAdapterSupported(name, id);
        }

        public virtual string name
        {
            get { return _name; }
        }

        public virtual Guid guid
        {
            get { return _guid; }
        }

        public virtual bool vInterface
        {
            get { return _vInterface; }
            set { _vInterface = value; }
        }

        public virtual bool supportDC
        {
            get { return _supportDC; }
            set { _supportDC = value; }
        }
        public virtual DCMode type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// Returns the same string as name; the two properties read one field.
        /// </summary>
        public virtual string Description
        {
            get { return _name; }
        }
        public virtual DCWlanVInterface wlanInterface
        {
            get { return _wlanInterface; }
        }
    }
}
