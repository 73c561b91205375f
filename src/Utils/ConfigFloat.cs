/*
 * Reads one named appSettings value once at construction, parsed with the invariant culture so
 * "0.85" reads alike in every locale. A missing or unparsable value gives the default. The
 * implicit conversion lets the setting be used wherever a float is expected.
 */
using System.Configuration;
using System.Globalization;

namespace LOLReplay.Utils
{
    // A float from the appSettings of Replay.exe.config, else its default.
    class ConfigFloat
    {
        private float value;

        public ConfigFloat(string name, float defaultValue)
        {
            string text = ConfigurationManager.AppSettings[name];
            // A failed TryParse leaves 0 in value, so the default must be assigned afterwards.
            if (text == null || !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                value = defaultValue;
            }
        }

        public static implicit operator float(ConfigFloat setting)
        {
            return setting.value;
        }
    }
}
