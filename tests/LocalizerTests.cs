/*
 * Checks that the language choice survives a Save and Load round trip for both Chinese and
 * English. The config folder points at a fresh temporary directory, which is deleted afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace BearDrop.Tests
{
    public class LocalizerTests
    {
        [Fact]
        public void SavedLanguageIsLoadedAgain()
        {
            // Under Mono, ApplicationData follows XDG_CONFIG_HOME, so the user's own choice stays untouched.
            string cfg = Path.Combine(Path.GetTempPath(), "beardrop-cfg-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cfg);
            try
            {
                foreach (bool zh in new[] { true, false })
                {
                    Localizer.IsChinese = zh;
                    Localizer.Save();
                    // Flipping the flag before Load shows that the value comes back from the saved
                    // file rather than being left as it was set.
                    Localizer.IsChinese = !zh;
                    Localizer.Load();
                    Assert.Equal(zh, Localizer.IsChinese);
                    Assert.Equal(zh ? "中文" : "English", Localizer.Translate("中文", "English"));
                }
                // The loop ends with English saved, so the file holds en.
                Assert.Equal("en", File.ReadAllText(Path.Combine(cfg, "BearDrop", "lang.txt")));
            }
            finally { Directory.Delete(cfg, true); }
        }
    }
}
