// Stand-in for FreeSWITCH's managed API: CoreSession/ManagedSession, a plug-in's handle on a
// call (channel) of FreeSWITCH, and the channel variables it reads through Variables.
using System;
using System.Text.RegularExpressions;
using FreeSWITCH.Native.NativeImplementation;

namespace FreeSWITCH.Native
{
    public class CoreSession : IDisposable
    {
        private readonly StandIn.Call m_call;

        protected CoreSession(string uuid)
        {
            this.uuid = uuid;
            m_call = StandIn.FindCall(uuid);
            if (m_call == null)
            {
                Log.WriteLine(LogLevel.ERR, "No channel with uuid [{0}]", uuid);
            }
        }

        public string uuid { get; }

        public string GetUuid()
        {
            return uuid;
        }

        /// <summary>The channel variable, else the global variable of that name, else null.</summary>
        public string GetVariable(string name)
        {
            if (m_call == null)
            {
                return null;
            }
            return m_call.Variables.TryGetValue(name, out string value) ? value : StandIn.GetGlobal(name);
        }

        /// <summary>A null value removes the variable.</summary>
        public void SetVariable(string name, string value)
        {
            if (m_call == null)
            {
                return;
            }
            if (value == null)
            {
                m_call.Variables.TryRemove(name, out _);
            }
            else
            {
                m_call.Variables[name] = value;
            }
        }

        /// <summary>Runs a dialplan application on the call: only "managedcore &lt;AppClass&gt; &lt;args&gt;" is run, every other one is printed.</summary>
        public void Execute(string application, string args)
        {
            if (Record("EXECUTE " + application + " " + args))
            {
                StandIn.ExecuteApp(application, args, uuid);
            }
        }

        public int Answer()
        {
            return Record("ANSWER") ? 0 : -1;
        }

        public void Hangup(string cause)
        {
            if (Record("HANGUP " + cause))
            {
                m_call.State = "CS_HANGUP";
                m_call.Variables["hangup_cause"] = cause;
            }
        }

        public void Transfer(string extension, string dialplan, string context)
        {
            Record("TRANSFER " + extension + " " + dialplan + " " + context);
        }

        public int sleep(int ms)
        {
            return Record("SLEEP " + ms) ? 0 : -1;
        }

        public int StreamFile(string file)
        {
            return Record("STREAMFILE " + file) ? 0 : -1;
        }

        /// <summary>
        /// Plays the file and takes the next digits the run queued for the call, per try: cut at
        /// a terminator and to max digits, accepted when at least min long and (when not empty)
        /// matching the regex; else the bad-input file is played. The accepted digits are stored
        /// in the variable and returned; "" when no try gave valid digits.
        /// </summary>
        public string PlayAndGetDigits(int minDigits, int maxDigits, int maxTries, int timeout, string terminators,
            string audioFile, string badInputAudioFile, string digitsRegex, string varName, int digitTimeout)
        {
            if (!Record("PLAYANDGETDIGITS " + audioFile))
            {
                return "";
            }
            for (int i = 0; i < maxTries; i++)
            {
                string digits = m_call.Digits.TryDequeue(out string queued) ? queued : "";
                int end = string.IsNullOrEmpty(terminators) ? -1 : digits.IndexOfAny(terminators.ToCharArray());
                if (end >= 0)
                {
                    digits = digits.Substring(0, end);
                }
                if (digits.Length > maxDigits)
                {
                    digits = digits.Substring(0, maxDigits);
                }
                if (digits.Length >= minDigits && (digits.Length == 0 || string.IsNullOrEmpty(digitsRegex) || Regex.IsMatch(digits, digitsRegex)))
                {
                    SetVariable(varName, digits);
                    return digits;
                }
                if (!string.IsNullOrEmpty(badInputAudioFile))
                {
                    Record("STREAMFILE " + badInputAudioFile);
                }
            }
            return "";
        }

        public string getState()
        {
            return m_call == null ? "CS_DESTROY" : m_call.State;
        }

        public void Dispose()
        {
        }

        // Prints what is done on the call and adds it to the call's list; false without a call.
        private bool Record(string what)
        {
            if (m_call == null)
            {
                Log.WriteLine(LogLevel.ERR, "[{0}] no channel for {1}", uuid, what);
                return false;
            }
            m_call.Record(what);
            return true;
        }
    }

    public class ManagedSession : CoreSession
    {
        public ManagedSession(string uuid) : base(uuid)
        {
            Variables = new ChannelVariables(this);
        }

        public ChannelVariables Variables { get; }
    }

    public class ChannelVariables
    {
        private readonly CoreSession m_session;

        internal ChannelVariables(CoreSession session)
        {
            m_session = session;
        }

        public string SipToUser => m_session.GetVariable("sip_to_user");
        public string SipFromUser => m_session.GetVariable("sip_from_user");

        /// <summary>From created_time (microseconds since 1970, UTC); null when not set.</summary>
        public DateTime? CreatedTime
        {
            get
            {
                string value = m_session.GetVariable("created_time");
                return long.TryParse(value, out long us) ? DateTime.UnixEpoch.AddTicks(us * 10) : null;
            }
        }
    }
}
