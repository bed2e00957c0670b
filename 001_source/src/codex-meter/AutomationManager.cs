using System;

namespace CodexMeter
{
    internal sealed class AutomationManager
    {
        public AutomationSettings Settings = new AutomationSettings();
        public bool FeishuConfigured { get { throw new NotImplementedException(); } }
        public bool FeishuSigned { get { throw new NotImplementedException(); } }
        public string StatusText { get { throw new NotImplementedException(); } }
        public void Load() { throw new NotImplementedException(); }
        public void Save() { throw new NotImplementedException(); }
        public void Tick(UsageSnapshot data) { throw new NotImplementedException(); }
        public string SendTest(UsageSnapshot data) { throw new NotImplementedException(); }
        public string SendWeChatTest(UsageSnapshot data) { throw new NotImplementedException(); }
        public void EnsureScheduledTasks(bool force) { throw new NotImplementedException(); }
        public void OpenConfigFolder() { throw new NotImplementedException(); }
        public static bool TryRunCommandLine(string[] args) { throw new NotImplementedException(); }
    }
}
