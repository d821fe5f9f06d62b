/*
 * Declares COM interop types for a dispatch-based API object and routes its outgoing OnEvent
 * notifications to .NET delegates through COM connection points. Subscribing to OnEvent goes
 * through the event provider. On first use it looks up the connection point for the event
 * interface, then advises one new sink helper per handler and keeps the returned cookie. Each sink
 * helper forwards incoming OnEvent calls to its own delegate. Removing a handler unadvises its
 * helper, and removing the last one releases the connection point. All provider state is changed
 * only while holding a monitor lock on the provider instance.
 */
namespace RTXClient
{

    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;


    /// <summary>
    /// Dual interface whose members are reached by dispatch ID; the runtime supplies the call
    /// marshalling, so the members have no bodies.
    /// </summary>
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    [Guid("9C415AA6-E346-43B8-ADA8-EACD080235A4")]
    public interface IRTXAPI
    {
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object GetObject([In][MarshalAs(UnmanagedType.Struct)] object vObjectID);

        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object Call([In] int lID, [In][MarshalAs(UnmanagedType.Struct)] object vProperty);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        void StartInstall();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(6)]
        bool IsInstalled();
    }

    /// <summary>
    /// Creatable coclass whose extern members forward to the underlying COM object;
    /// ComSourceInterfaces names the event interface it raises, as a list ending in a double null.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ComSourceInterfaces("RTXClient._IRTXAPIEvents\0\0")]
    [Guid("5EEEA87D-160E-4A2D-8427-B6C333FEDA4D")]
    [ComImport]
    public class RTXAPIClass : IRTXAPI, RTXAPI, _IRTXAPIEvents_Event
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern object GetObject([In][MarshalAs(UnmanagedType.Struct)] object vObjectID);

        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object Call([In] int lID, [In][MarshalAs(UnmanagedType.Struct)] object vProperty);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        public virtual extern void StartInstall();

        [DispId(6)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern bool IsInstalled();

        public virtual extern event _IRTXAPIEvents_OnEventEventHandler OnEvent;
    }

    /// <summary>
    /// The CoClass attribute lets C# code write new RTXAPI() and get an RTXAPIClass instance; the
    /// GUID matches IRTXAPI, so both name the same COM interface.
    /// </summary>
    [ComImport]
    [CoClass(typeof(RTXAPIClass))]
    [Guid("9C415AA6-E346-43B8-ADA8-EACD080235A4")]
    public interface RTXAPI : IRTXAPI, _IRTXAPIEvents_Event
    {
    }

    /// <summary>
    /// Outgoing pure-dispatch interface the COM object calls into; OnEvent is invoked by dispatch
    /// ID 1.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [Guid("645ABB71-7610-4679-9066-8935A6BB098E")]
    public interface _IRTXAPIEvents
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        void OnEvent([In][MarshalAs(UnmanagedType.Struct)] object vObjectID, [In] int lEvent, [In][MarshalAs(UnmanagedType.Struct)] object vProperty);
    }
    /// <summary>
    /// ComEventInterface makes the runtime send OnEvent subscriptions to the add_OnEvent and
    /// remove_OnEvent methods of _IRTXAPIEvents_EventProvider.
    /// </summary>
    [ComVisible(false)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ComEventInterface(typeof(_IRTXAPIEvents), typeof(_IRTXAPIEvents_EventProvider))]
    public interface _IRTXAPIEvents_Event
    {
        event _IRTXAPIEvents_OnEventEventHandler OnEvent;
    }
    internal sealed partial class _IRTXAPIEvents_EventProvider: _IRTXAPIEvents_Event, IDisposable
    {
        /// <summary>
        /// Null before the first subscription and again after the last handler is removed, which is
        /// what triggers Init on the next add.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
        private System.Collections.ArrayList m_aEventSinkHelpers;

        /// <summary>
        /// Requires m_ConnectionPointContainer from the constructor; it finds the connection point
        /// keyed by the event interface GUID and starts an empty helper list.
        /// </summary>
        private void Init()
        {
            System.Guid eventInterfaceGuid = typeof(_IRTXAPIEvents).GUID;
            m_ConnectionPointContainer.FindConnectionPoint(ref eventInterfaceGuid, out m_ConnectionPoint);
            m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        public void add_OnEvent(_IRTXAPIEvents_OnEventEventHandler eventSink)
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                if (m_ConnectionPoint == null)
                {
                    Init();
                }
                _IRTXAPIEvents_SinkHelper eventSinkHelper = new _IRTXAPIEvents_SinkHelper();
                // Advise writes the cookie straight into the helper. If Advise throws, the helper
                // is never added to the list.
                m_ConnectionPoint.Advise(eventSinkHelper, out eventSinkHelper.m_dwCookie);
                eventSinkHelper.m_OnEventDelegate = eventSink;
                m_aEventSinkHelpers.Add(eventSinkHelper);
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Matches handlers with delegate Equals and removes only the first match, so a handler
        /// added twice needs two removals.
        /// </summary>
        public void remove_OnEvent(_IRTXAPIEvents_OnEventEventHandler eventSink)
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                if (m_aEventSinkHelpers != null)
                {
                    // The count is read before RemoveAt; because the loop breaks right after a
                    // removal, the stale count is never used as an index.
                    int helperCount = m_aEventSinkHelpers.Count;
                    for (int i = 0; i < helperCount; i++)
                    {
                        _IRTXAPIEvents_SinkHelper eventSinkHelper = (_IRTXAPIEvents_SinkHelper)m_aEventSinkHelpers[i];
                        if (eventSinkHelper.m_OnEventDelegate != null && eventSinkHelper.m_OnEventDelegate.Equals(eventSink))
                        {
                            m_aEventSinkHelpers.RemoveAt(i);
                            m_ConnectionPoint.Unadvise(eventSinkHelper.m_dwCookie);
                            // A count of 1 taken before the removal means the list is now empty.
                            if (helperCount == 1)
                            {
                                // Releasing and nulling both fields returns the provider to its
                                // initial state for a later add.
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                                m_ConnectionPoint = null;
                                m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Throws InvalidCastException if pCPC does not implement IConnectionPointContainer.
        /// </summary>
        public _IRTXAPIEvents_EventProvider(object pCPC)
        {
            m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)pCPC;
        }

        public void Dispose()
        {
            Finalize();
            System.GC.SuppressFinalize(this);
        }
    }
    [ComVisible(false)]
    public delegate void _IRTXAPIEvents_OnEventEventHandler([In][MarshalAs(UnmanagedType.Struct)] object vObjectID, [In] int lEvent, [In][MarshalAs(UnmanagedType.Struct)] object vProperty);
    /// <summary>
    /// One instance per subscribed handler; m_dwCookie holds the Advise cookie that remove_OnEvent
    /// passes to Unadvise.
    /// </summary>
    [TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class _IRTXAPIEvents_SinkHelper: _IRTXAPIEvents
    {
        public int m_dwCookie = 0;
        public _IRTXAPIEvents_OnEventEventHandler m_OnEventDelegate = null;

        internal _IRTXAPIEvents_SinkHelper()
        {
        }

        public void OnEvent(object vObjectID, int lEvent, object vProperty)
        {
            // The delegate is assigned only after Advise returns, so an event arriving in that gap
            // finds it null and is dropped.
            if (m_OnEventDelegate != null)
            {
                m_OnEventDelegate(vObjectID, lEvent, vProperty);
            }
        }
    }
}
