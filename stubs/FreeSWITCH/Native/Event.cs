// Stand-in for FreeSWITCH's managed API: Event (an event built, filled and fired by a plug-in),
// EventBinding (a handler bound to fired events) and the native event structures it hands over.
using System;
using System.Collections.Generic;
using FreeSWITCH.Native.NativeImplementation;

namespace FreeSWITCH.Native
{
    /// <summary>
    /// Holds only three of FreeSWITCH's many event types, so the constructor here throws for type
    /// names such as CHANNEL_CREATE, which the real API accepts.
    /// </summary>
    public enum switch_event_types_t
    {
        SWITCH_EVENT_CUSTOM,
        SWITCH_EVENT_UNPUBLISH,
        SWITCH_EVENT_ALL,
    }

    public class switch_event_header
    {
        public string name { get; set; }
        public string value { get; set; }
        public switch_event_header next { get; set; }
    }

    public class switch_event
    {
        public switch_event_types_t event_id { get; set; }
        public string subclass_name { get; set; }
        public switch_event_header headers { get; set; }
        public switch_event_header last_header { get; set; }
    }

    public class Event : IDisposable
    {
        private readonly string m_type;
        private readonly switch_event_types_t m_id;
        private readonly string m_subclass;
        private readonly List<KeyValuePair<string, string>> m_headers = new List<KeyValuePair<string, string>>();
        private string m_body;

        /// <summary>type is the event name without "SWITCH_EVENT_", e.g. "CUSTOM".</summary>
        public Event(string type, string subclass)
        {
            if (!Enum.TryParse("SWITCH_EVENT_" + type, out m_id) || m_id == switch_event_types_t.SWITCH_EVENT_ALL)
            {
                throw new ArgumentException("Unknown event type " + type);
            }
            m_type = type;
            m_subclass = subclass;
            // FreeSWITCH starts every event with its name (and the subclass of a custom event).
            AddHeader("Event-Name", type);
            if (!string.IsNullOrEmpty(subclass))
            {
                AddHeader("Event-Subclass", subclass);
            }
        }

        public bool AddHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name) || value == null)
            {
                return false;
            }
            m_headers.Add(new KeyValuePair<string, string>(name, value));
            return true;
        }

        public bool AddBody(string body)
        {
            if (body == null)
            {
                return false;
            }
            m_body = (m_body ?? "") + body;
            return true;
        }

        public string GetEventType()
        {
            return m_type;
        }

        /// <summary>
        /// Fire always returns true in this stub and hands the event to the matching handlers on
        /// the calling thread before it returns, unlike FreeSWITCH, which queues events to its
        /// dispatch threads.
        /// </summary>
        public bool Fire()
        {
            StandIn.Fire(new StandIn.FiredEvent(m_type, m_subclass, m_headers.ToArray(), m_body), ToNative());
            return true;
        }

        /// <summary>
        /// Empty in this stub, while the real managed Event frees its native event here.
        /// </summary>
        public void Dispose()
        {
        }

        private switch_event ToNative()
        {
            var evt = new switch_event { event_id = m_id, subclass_name = m_subclass };
            switch_event_header previous = null;
            foreach (var header in m_headers)
            {
                var current = new switch_event_header { name = header.Key, value = header.Value };
                if (previous == null)
                {
                    evt.headers = current;
                }
                else
                {
                    previous.next = current;
                }
                previous = current;
            }
            evt.last_header = previous;
            return evt;
        }
    }

    public class EventBinding : IDisposable
    {
        public class EventBindingArgs
        {
            public switch_event EventObj { get; set; }
        }

        internal switch_event_types_t Type { get; private set; }
        internal string Subclass { get; private set; }
        internal Action<EventBindingArgs> Handler { get; private set; }

        /// <summary>
        /// Binds the handler to fired events of the type (SWITCH_EVENT_ALL: every type) and, when
        /// a subclass is given, of that subclass.
        /// </summary>
        public static IDisposable Bind(string id, switch_event_types_t type, string subclass, Action<EventBindingArgs> handler, bool autoUnbind)
        {
            var binding = new EventBinding { Type = type, Subclass = subclass, Handler = handler };
            StandIn.AddBinding(binding);
            return binding;
        }

        public void Dispose()
        {
            StandIn.RemoveBinding(this);
        }

        internal bool Matches(switch_event evt)
        {
            return (Type == switch_event_types_t.SWITCH_EVENT_ALL || Type == evt.event_id)
                && (string.IsNullOrEmpty(Subclass) || Subclass == evt.subclass_name);
        }
    }
}
