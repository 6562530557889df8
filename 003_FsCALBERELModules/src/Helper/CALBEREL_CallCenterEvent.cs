/*
 * Builds FreeSWITCH CUSTOM events of subclass callcenter::info through a chain of constructors
 * that all add headers to the one shared m_fsEvent. Base constructors run first, so the headers
 * arrive in a fixed order: CC-Action, CC-Queue, CC-Member-Session-UUID, then CC-Member-FWD-To.
 * Callers create the most derived event, send it with FireAndFree and release it with Dispose.
 */
using System;
using FreeSWITCH.Native;
using FreeSWITCH;

namespace FsCALBEREL_Modules.Helper
{
    class CALBEREL_CallCenterEvent : IDisposable
    {
        protected Event m_fsEvent { get; set; }

        public enum Type
        {
            MemberFallbackFwd,
        }

        protected CALBEREL_CallCenterEvent(Type a_type)
        {
            m_fsEvent = new Event("CUSTOM", "callcenter::info");

            switch (a_type)
            {
                case Type.MemberFallbackFwd:
                    m_fsEvent.AddHeader("CC-Action", "member-queue-fallback-fwd");
                    break;
                default:
                    // Any Type value outside the enum still yields an event, with its action set
                    // to unknown.
                    m_fsEvent.AddHeader("CC-Action", "unknown");
                    break;
            }
        }

        public void FireAndFree()
        {
            // This only fires the event and does not dispose it; the native event is released only
            // by Close or Dispose.
            if (m_fsEvent != null)
            {
                m_fsEvent.Fire();
            }
        }
        
        public void Close()
        {
            m_fsEvent.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }

    class CALBEREL_CallCenterQueueEvent : CALBEREL_CallCenterEvent
    {
        protected CALBEREL_CallCenterQueueEvent(Type a_type, string a_queue) : base(a_type)
        {
            m_fsEvent.AddHeader("CC-Queue", a_queue);
        }
    }

    class CALBEREL_CallCenterQueueMemberEvent : CALBEREL_CallCenterQueueEvent
    {
        internal CALBEREL_CallCenterQueueMemberEvent(Type a_type, string a_queue, string a_memberSessionUuid) : base(a_type, a_queue)
        {
            // A null UUID is sent as an empty header value rather than being left out.
            m_fsEvent.AddHeader("CC-Member-Session-UUID", a_memberSessionUuid ?? "");
        }
    }

    class CALBEREL_CallCenterEventForwardMemberTo : CALBEREL_CallCenterQueueMemberEvent
    {
        internal CALBEREL_CallCenterEventForwardMemberTo(string a_queue, string a_memberSessionUuid, string a_newDestination) : 
            base(Type.MemberFallbackFwd, a_queue, a_memberSessionUuid)
        {
            m_fsEvent.AddHeader("CC-Member-FWD-To",a_newDestination);
        }
    }
}
