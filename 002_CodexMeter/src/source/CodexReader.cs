using System;

namespace CodexMeter
{
    sealed class CodexReader
    {
        public string CodexHome { get { throw new NotImplementedException(); } }
        public UsageSnapshot ReadAll() { throw new NotImplementedException(); }
    }
}
