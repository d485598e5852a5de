using System.Runtime.Serialization;

namespace cyteRa.Core
{
    /// <summary>
    /// A bgT5 player identity: the PlayerID and the nickname shown for it.
    /// </summary>
    [DataContract]
    public sealed class PlayerProfile
    {
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// These are the values for Source.
        /// </summary>
        public const string SourceGenerated = "generated";
        public const string SourceBgSetIni = "bgset.ini";
        public const string SourceManual = "manual";
        public const string SourceImport = "import";

        /// <summary>
        /// The Name values are the JSON keys. Renaming a C# property leaves stored files readable;
        /// changing a Name does not.
        /// </summary>
        [DataMember(Name = "schemaVersion", Order = 1)]
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>
        /// Any positive ID; IDs taken from bgset.ini may lie outside the generated range.
        /// </summary>
        [DataMember(Name = "playerId", Order = 2)]
        public int PlayerId { get; set; }

        [DataMember(Name = "nickname", Order = 3)]
        public string Nickname { get; set; }

        [DataMember(Name = "createdAtUtc", Order = 4)]
        public string CreatedAtUtc { get; set; }

        /// <summary>How the ID was obtained: generated, entered, imported, or taken from bgset.ini.</summary>
        [DataMember(Name = "source", Order = 5)]
        public string Source { get; set; }

        /// <summary>The raw GameID kept when the ID was taken from bgset.ini.</summary>
        [DataMember(Name = "legacyGameId", Order = 6, EmitDefaultValue = false)]
        public string LegacyGameId { get; set; }
    }
}
