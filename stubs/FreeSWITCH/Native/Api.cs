// Stand-in for FreeSWITCH's managed API: Api (runs a FreeSWITCH API command, as typed at its
// console) and Stream (what an API command writes its answer to).
using System;
using System.Text;
using FreeSWITCH.Native.NativeImplementation;

namespace FreeSWITCH.Native
{
    public class Api : IDisposable
    {
        private readonly CoreSession m_session;

        public Api(CoreSession session)
        {
            m_session = session;
        }

        public string Execute(string command, string args)
        {
            return StandIn.ExecuteApi(command, args, m_session);
        }

        public string ExecuteString(string commandLine)
        {
            return StandIn.ExecuteLine(commandLine, m_session);
        }

        public void Dispose()
        {
        }
    }

    public class Stream
    {
        private readonly StringBuilder m_text = new StringBuilder();

        public void Write(string data)
        {
            lock (m_text)
            {
                m_text.Append(data);
            }
        }

        public override string ToString()
        {
            lock (m_text)
            {
                return m_text.ToString();
            }
        }
    }
}
