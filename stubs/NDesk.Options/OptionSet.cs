// Stand-in for NDesk.Options.OptionSet (the NDesk.Options library is not served): each call is handed on
// to Mono.Options.OptionSet. Only the members 007_GMWebServer and 009_MiniDumpUploader call are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace NDesk.Options
{
    public class OptionSet : IEnumerable
    {
        private readonly Mono.Options.OptionSet m_options = new Mono.Options.OptionSet();

        public OptionSet Add(string _prototype, string _description, Action<string> _action)
        {
            m_options.Add(_prototype, _description, _action);
            return this;
        }

        public OptionSet Add<T>(string _prototype, string _description, Action<T> _action)
        {
            m_options.Add(_prototype, _description, _action);
            return this;
        }

        public List<string> Parse(IEnumerable<string> _arguments)
        {
            return m_options.Parse(_arguments);
        }

        public void WriteOptionDescriptions(TextWriter _writer)
        {
            m_options.WriteOptionDescriptions(_writer);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_options.GetEnumerator();
        }
    }
}
