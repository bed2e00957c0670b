using System;
using System.IO;
using Xunit;

namespace CodexMeter.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void DataFolderFollowsXdg()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                Assert.StartsWith(env.Root, ApiProxyUsageReader.DataFolder);
            }
        }
    }
}
