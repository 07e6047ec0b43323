/*
 * Checks that a value saved through the shared-file AppSettings can be read back through another
 * Instance call for the same config, and that an unknown key gives null; the finally block saves
 * the earlier value back so the shared file ends as it began.
 */
using System;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    public class AppSettingsTests
    {
        [Fact]
        public void SharedFileKeepsAValue()
        {
            AppSettings settings = AppSettings.Instance(AppSettings.Config.SharedFile);
            string original = settings.GetSetting("LicenseeName");
            string value = Guid.NewGuid().ToString();
            try
            {
                settings.SaveSetting("LicenseeName", value);

                Assert.Equal(value, AppSettings.Instance(AppSettings.Config.SharedFile).GetSetting("LicenseeName"));
                Assert.Null(settings.GetSetting("NoSuchKey"));
            }
            finally
            {
                settings.SaveSetting("LicenseeName", original);
            }
        }
    }
}
