using System.Configuration;

namespace AgentService.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wrapper, so the shared instance can be read from several threads.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>The objects file, in the program's folder.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("objects.xml")]
        public string ObjectsFile => (string)this["ObjectsFile"];
    }
}
