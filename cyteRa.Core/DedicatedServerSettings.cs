using System.Collections.Generic;
using System.Runtime.Serialization;

namespace cyteRa.Core
{
    /// <summary>
    /// What the Dedicated server dialog was last set to, kept in settings.json.
    /// </summary>
    [DataContract]
    public sealed class DedicatedServerSettings
    {
        /// <summary>easy, normal, hard, fu: the game's bot_difficulty values, easiest first.</summary>
        public static readonly string[] BotDifficulties = { "easy", "normal", "hard", "fu" };

        public DedicatedServerSettings()
        {
            SetDefaults(default);
        }

        [DataMember(Name = "hostname", Order = 1)]
        public string Hostname { get; set; }

        /// <summary>A code of ServerCatalog.Modes.</summary>
        [DataMember(Name = "mode", Order = 2)]
        public string Mode { get; set; }

        [DataMember(Name = "hardcore", Order = 3)]
        public bool Hardcore { get; set; }

        /// <summary>Map codes in rotation order; empty means every installed map.</summary>
        [DataMember(Name = "maps", Order = 4)]
        public List<string> Maps { get; set; }

        [DataMember(Name = "shuffle", Order = 5)]
        public bool Shuffle { get; set; }

        [DataMember(Name = "maxPlayers", Order = 6)]
        public int MaxPlayers { get; set; }

        [DataMember(Name = "botsPerTeam", Order = 7)]
        public int BotsPerTeam { get; set; }

        [DataMember(Name = "botDifficulty", Order = 8)]
        public string BotDifficulty { get; set; }

        [DataMember(Name = "port", Order = 9)]
        public int Port { get; set; }

        [DataMember(Name = "password", Order = 10)]
        public string Password { get; set; }

        /// <summary>Start with the player's own main\server.cfg instead of these settings.</summary>
        [DataMember(Name = "ownConfig", Order = 11)]
        public bool OwnConfig { get; set; }

        /// <summary>
        /// The serializer runs no constructor, so keys missing from the file keep these values.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            Mode = ServerCatalog.Modes[0].Code;
            Maps = new List<string>();
            MaxPlayers = 12;
            BotDifficulty = "normal";
            Port = 27960;
            Password = "";
        }
    }
}
