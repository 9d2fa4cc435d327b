/*
 * Keeps the chosen UI language, Chinese or English, as one flag that Translate reads. Load sets
 * the flag from a saved text file and falls back to the system UI culture. Save writes the flag
 * back to that file.
 */
using System;
using System.Globalization;
using System.IO;

namespace BearDrop
{
    // Chinese / English UI language, remembered in %AppData%\BearDrop\lang.txt
    internal static class Localizer
    {
        public static bool IsChinese;
        public static string Translate(string zh, string en) { return IsChinese ? zh : en; }
        static string Dir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BearDrop");
        }
        static string CfgPath() { return Path.Combine(Dir(), "lang.txt"); }
        public static void Load()
        {
            try
            {
                string p = CfgPath();
                if (File.Exists(p))
                {
                    // Any content other than "zh" after trimming, including an empty file, selects
                    // English, and the culture check below is skipped.
                    IsChinese = File.ReadAllText(p).Trim() == "zh";
                    return;
                }
            }
            catch { }
            try
            {
                // Reached only when no saved file exists or reading it failed, so a saved choice
                // always wins over the system culture.
                IsChinese = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";
            }
            catch { IsChinese = false; }
        }
        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir());
                // The file only ever holds "zh" or "en", which Load reads back with an exact
                // match.
                File.WriteAllText(CfgPath(), IsChinese ? "zh" : "en");
            }
            catch { }
        }
    }
}
