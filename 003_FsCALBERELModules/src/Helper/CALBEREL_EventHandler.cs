/*
 * Keeps FreeSWITCH event bindings so that a caller can wait for a Sofia gateway deletion or a
 * profile unpublish and be called back. Each binding is stored under a key made from the event
 * kind plus the caller's data. AddListener creates a native binding and stores it with the
 * caller's callback in a shared concurrent dictionary. Every binding delivers to onEvent, which
 * reads the event headers, rebuilds the same key and calls RemoveListener. RemoveListener takes
 * the entry out, runs its callback and disposes the binding, so a stored callback runs at most
 * once.
 */
using System;
using System.Collections.Concurrent;
using FreeSWITCH;
using FreeSWITCH.Native;
using Native = FreeSWITCH.Native;
using System.Threading.Tasks;

namespace FsCALBEREL_Modules.Helper
{
    public class CALBEREL_EventHandler
    {
        /// <summary>
        /// Maps each supported listener kind to a native event type. SOFIA_GATEWAY_DELETE uses the
        /// generic custom event id, and AddListener narrows it with a subclass name.
        /// </summary>
        public enum EVENT
        {
            SOFIA_GATEWAY_DELETE = (int)switch_event_types_t.SWITCH_EVENT_CUSTOM,
            UNPUBLISH = (int)switch_event_types_t.SWITCH_EVENT_UNPUBLISH,
        };

        /// <summary>
        /// Native API handle; in this class only onEvent uses it, to send the profile rescan
        /// command.
        /// </summary>
        private Native.Api m_FsApi { get; set; }

        /// <summary>
        /// Listener registry. The key is the event name joined with the caller's data by
        /// underscores. The value is the native binding plus the callback run on removal. It is
        /// concurrent because onEvent can remove entries while other callers add them.
        /// </summary>
        private ConcurrentDictionary<string, (EventBinding, Action)> m_EventBindings = new ConcurrentDictionary<string, (EventBinding, Action)>();

        /// <summary>
        /// Shared instance, created on the first access of C4BEH. Lazy's default mode runs the
        /// factory only once, even when several threads access it first at the same time.
        /// </summary>
        private static readonly Lazy<CALBEREL_EventHandler> m_CALBEREL_EventHelper = new Lazy<CALBEREL_EventHandler>(() => new CALBEREL_EventHandler());
        public static CALBEREL_EventHandler C4BEH { get { return m_CALBEREL_EventHelper.Value; } }

        public CALBEREL_EventHandler() { m_FsApi = new Native.Api(null); }


        /// <summary>
        /// Removes the binding stored under the key built from a_EVENT and a_evtData; for example
        /// UNPUBLISH with ["internal"] gives "UNPUBLISH_internal". Only the call whose TryRemove
        /// succeeds runs the callback and returns true. Of several concurrent removals for one key,
        /// at most one does so; the rest log and return false.
        /// </summary>
        public bool RemoveListener(EVENT a_EVENT, string[] a_evtData)
        {
            // This key format must match AddListener and onEvent exactly, including element order.
            // a_evtData must not be null, because string.Join throws on a null array.
            string l_currentKey = (a_EVENT.ToString() + "_" + string.Join("_", a_evtData));
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERR, "removing event binding for key " + l_currentKey + ", before:");
            LogExistingBindings();
            if (m_EventBindings.ContainsKey(l_currentKey))
            {
                if (m_EventBindings.TryGetValue(l_currentKey, out var l_existingBinding))
                {
                    if (m_EventBindings.TryRemove(l_currentKey, out l_existingBinding))
                    {
                        // The callback runs synchronously on the removing thread. If it throws,
                        // the exception leaves RemoveListener with the entry already removed but
                        // its binding not disposed.
                        l_existingBinding.Item2?.Invoke();
                        // Disposal runs on a separate task, so the caller does not unbind
                        // synchronously. The caller may be onEvent, running inside a native event
                        // delivery.
                        Task.Factory.StartNew(() =>
                        {
                            l_existingBinding.Item1.Dispose();
                        });
                        return true;
                    }
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERR, "failed to unbind from event: " + a_EVENT.ToString());
                }
                else { CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERR, "Can not unbind from event: " + a_EVENT.ToString()); }
            }
            else { CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERR, "No binding to unbind from event: " + a_EVENT.ToString()); }

            return false;
        }

        /// <summary>
        /// Binds onEvent to the native event for a_EVENT and stores callback under the key built
        /// from a_evtData. Returns false for an unknown event, a failed bind, or a key that is
        /// already stored.
        /// </summary>
        public bool AddListener(EVENT a_EVENT, string[] a_evtData, Action callback)
        {
            switch_event_types_t l_event = switch_event_types_t.SWITCH_EVENT_ALL;
            string l_subClassName = null;

            switch (a_EVENT)
            {
                case EVENT.SOFIA_GATEWAY_DELETE:
                    l_event = switch_event_types_t.SWITCH_EVENT_CUSTOM;
                    l_subClassName = "sofia::gateway_delete";
                    break;
                case EVENT.UNPUBLISH:
                    l_event = switch_event_types_t.SWITCH_EVENT_UNPUBLISH;
                    l_subClassName = string.Empty;
                    break;
                default:
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERR, "Can not bind to unknown event: " + a_EVENT.ToString());
                    return false;
            }

            var l_newBinding = new ValueTuple<EventBinding, Action>();
            try
            {
                l_newBinding.Item2 = callback;
                // The native binding is opened before the duplicate check, so every call opens
                // one. All bindings deliver to the same onEvent, which tells listeners apart only
                // by the key it rebuilds from headers.
                l_newBinding.Item1 = (EventBinding)EventBinding.Bind("CALBEREL_EventHelper", l_event, l_subClassName, onEvent, true);
            }
            catch (Exception ex) { CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERR, "Failed to bind to event: " + a_EVENT.ToString() + " - " + ex.ToString()); return false; }

            // Example: SOFIA_GATEWAY_DELETE with ["external", "gw1"] gives
            // "SOFIA_GATEWAY_DELETE_external_gw1". onEvent rebuilds this key as profile name then
            // gateway, so callers must pass the data in that order.
            string l_currentKey = (a_EVENT.ToString() + "_" + string.Join("_", a_evtData));

            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERR, "Adding event binding key:" + l_currentKey);
            // On a duplicate key the fresh binding is not stored; it is disposed, so only the first stays bound.
            if (!m_EventBindings.TryAdd(l_currentKey, l_newBinding))
            {
                l_newBinding.Item1.Dispose();
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERR, "Failed to bind to event (bind already exists for the specified data): " + a_EVENT.ToString());
                return false;
            }
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERR, "added event binding with key " + l_currentKey);
            LogExistingBindings();

            return true;
        }

        /// <summary>
        /// Writes every stored key with its binding at INFO level; called before a removal and
        /// after a successful addition.
        /// </summary>
        private void LogExistingBindings()
        {
            foreach (var existingBinding in m_EventBindings)
            { CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, $"{existingBinding.Key} -> {existingBinding.Value.Item1}"); }
        }

        /// <summary>
        /// Shared handler for every binding. It rebuilds a listener key from the delivered event's
        /// headers and removes that key, which runs that listener's callback. A key that is not
        /// stored only produces a log line in RemoveListener. Any exception is caught and logged,
        /// so none propagates back into the native event delivery.
        /// </summary>
        private void onEvent(EventBinding.EventBindingArgs a_args)
        {
            try
            {
                switch_event a_event = a_args.EventObj;
                switch (a_event.event_id)
                {
                    case switch_event_types_t.SWITCH_EVENT_CUSTOM:
                        if (a_event.subclass_name == "sofia::gateway_delete")
                        {
                            switch_event_header l_eventHeader = a_event.headers;
                            string l_profileName = "", l_profileGateway = "";
                            // Walks the header chain starting after the head node and stops once
                            // the current header's name equals the last header's name. Only the
                            // profile-name and Gateway values are kept.
                            do
                            {
                                l_eventHeader = l_eventHeader.next;
                                if (l_eventHeader.name == "profile-name")
                                { l_profileName = l_eventHeader.value; }
                                else if (l_eventHeader.name == "Gateway")
                                { l_profileGateway = l_eventHeader.value; }
                                else { continue; }
                            } while (!l_eventHeader.name.Equals(a_event.last_header.name));
                            // Both headers are required; if either is missing, no key can be built
                            // and nothing is removed.
                            if ((l_profileName.Length > 0) && (l_profileGateway.Length > 0))
                            {
                                // The profile is rescanned before the listener is removed, so the
                                // callback runs only after the rescan has been issued. Only a
                                // registered gateway is rescanned, and once: every binding runs
                                // this handler, and the first one removes the key.
                                if (m_EventBindings.ContainsKey(EVENT.SOFIA_GATEWAY_DELETE + "_" + l_profileName + "_" + l_profileGateway))
                                    m_FsApi.ExecuteString(string.Format("sofia profile {0} rescan {1}", l_profileName, l_profileGateway));
                                RemoveListener(EVENT.SOFIA_GATEWAY_DELETE, new[] { l_profileName, l_profileGateway });
                            }
                            else { CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERR, "Event did not contain expected headers"); }
                        }
                        break;
                    case switch_event_types_t.SWITCH_EVENT_UNPUBLISH:
                        switch_event_header l_eventKeys = a_event.headers;
                        string l_pubProfileName = "";
                        // Same header walk as above, but it looks only for profile_name, written
                        // with an underscore unlike the gateway event's profile-name.
                        do
                        {
                            l_eventKeys = l_eventKeys.next;
                            if (l_eventKeys.name == "profile_name")
                            { l_pubProfileName = l_eventKeys.value; }
                            else { continue; }
                        } while (!l_eventKeys.name.Equals(a_event.last_header.name));
                        // Removes the UNPUBLISH listener keyed by the profile alone, for example
                        // "UNPUBLISH_internal"; no rescan is sent for this event.
                        if (l_pubProfileName.Length > 0) { RemoveListener(EVENT.UNPUBLISH, new[] { l_pubProfileName }); }
                        else { CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERR, "Event did not contain expected headers"); }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex) { CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERR, "Failed to handle an event - " + ex.ToString()); }
        }
    }
}
