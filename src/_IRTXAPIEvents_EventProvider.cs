/*
 * Maps the explicit _IRTXAPIEvents_Event.OnEvent accessors onto add_OnEvent and remove_OnEvent. It
 * tears down the connection-point subscription while holding a lock on the provider.
 */
namespace RTXClient
{

    internal sealed partial class _IRTXAPIEvents_EventProvider
    {
        event _IRTXAPIEvents_OnEventEventHandler _IRTXAPIEvents_Event.OnEvent
        {
            add { add_OnEvent(value); }
            remove { remove_OnEvent(value); }
        }

        /// <summary>
        /// Called by Dispose: unadvises every sink helper still advised and releases the connection point.
        /// </summary>
        public void Finalize()
        {
            // Locks the provider itself so teardown cannot interleave with other code that locks
            // the same object.
            System.Threading.Monitor.Enter(this);
            try
            {
                // A null connection point makes the method do nothing, so a second call after
                // teardown leaves everything unchanged.
                if (m_ConnectionPoint != null)
                {
                    foreach (_IRTXAPIEvents_SinkHelper eventSinkHelper in m_aEventSinkHelpers)
                    {
                        // Each sink helper's cookie identifies its own advise, so every subscribed
                        // sink is cut off separately.
                        m_ConnectionPoint.Unadvise(eventSinkHelper.m_dwCookie);
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                    // Nulling both fields marks teardown as done for the null check above.
                    m_ConnectionPoint = null;
                    m_aEventSinkHelpers = null;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }
    }
}
