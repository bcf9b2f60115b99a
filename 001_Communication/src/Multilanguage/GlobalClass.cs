using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using NLog;

namespace Multilanguage
{
    /// <summary>
    /// UI strings of both parts. Each language is one JSON file (key to text) embedded in this
    /// assembly as "Multilanguage.&lt;name&gt;.json"; "zh-cn" and "en-us" exist. The start language
    /// is zh-cn when the UI culture is Chinese, en-us otherwise. A missing key returns the key.
    /// </summary>
    public static class GlobalClass
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private static string cultureName = CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-cn" : "en-us";
        private static Dictionary<string, string> strings;

        public static string GetCultureName()
        {
            return cultureName;
        }

        /// <summary>
        /// Switches to the language name (case-insensitive). A name with no strings file is logged
        /// and the current language stays.
        /// </summary>
        public static void ChangeLanguage(string name)
        {
            string lower = (name ?? string.Empty).Trim().ToLowerInvariant();
            var loaded = Load(lower);
            if (loaded == null)
            {
                _logger.Warn(string.Format("language not supported {0}", name));
                return;
            }
            cultureName = lower;
            strings = loaded;
        }

        public static string GetString(string key)
        {
            if (strings == null)
            {
                strings = Load(cultureName) ?? new Dictionary<string, string>();
            }
            string value;
            if (key != null && strings.TryGetValue(key, out value))
            {
                return value;
            }
            return key;
        }

        private static Dictionary<string, string> Load(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Multilanguage." + name + ".json"))
            {
                if (stream == null)
                {
                    return null;
                }
                using (var reader = new StreamReader(stream))
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                }
            }
        }
    }
}
