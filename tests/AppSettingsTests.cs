using System;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    public class AppSettingsTests
    {
        [Fact]
        public void SharedFileKeepsAValue()
        {
            string value = Guid.NewGuid().ToString();
            AppSettings.Instance(AppSettings.Config.SharedFile).SaveSetting("TestKey", value);

            Assert.Equal(value, AppSettings.Instance(AppSettings.Config.SharedFile).GetSetting("TestKey"));
            Assert.Null(AppSettings.Instance(AppSettings.Config.SharedFile).GetSetting("NoSuchKey"));
        }
    }
}
