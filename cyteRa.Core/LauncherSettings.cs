using System.Runtime.Serialization;

namespace cyteRa.Core
{
    /// <summary>
    /// The content of settings.json. Like PlayerProfile, the Name values are the JSON keys.
    /// </summary>
    [DataContract]
    public sealed class LauncherSettings
    {
        public LauncherSettings()
        {
            SetDefaults(default);
        }

        [DataMember(Name = "schemaVersion", Order = 1)]
        public int SchemaVersion { get; set; } = 1;

        /// <summary>The host running the LAN service.</summary>
        [DataMember(Name = "host", Order = 2)]
        public string Host { get; set; }

        [DataMember(Name = "dedicatedServer", Order = 3)]
        public DedicatedServerSettings DedicatedServer { get; set; }

        /// <summary>When the update check last ran, in UpdateCheck.FormatTime's form.</summary>
        [DataMember(Name = "lastUpdateCheck", Order = 4, EmitDefaultValue = false)]
        public string LastUpdateCheck { get; set; }

        /// <summary>The address of the adapter the user chose; null picks the best one.</summary>
        [DataMember(Name = "adapterAddress", Order = 5, EmitDefaultValue = false)]
        public string AdapterAddress { get; set; }

        /// <summary>
        /// The serializer runs no constructor, so a file without dedicatedServer gets the defaults
        /// here.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            DedicatedServer = new DedicatedServerSettings();
        }
    }
}
