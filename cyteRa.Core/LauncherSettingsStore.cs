using System;
using System.IO;
using System.Runtime.Serialization;

namespace cyteRa.Core
{
    /// <summary>
    /// Loads and saves the launcher's settings.json. A missing or unreadable file is
    /// not an error: it falls back to what the legacy bgset.ini holds. A damaged file
    /// is replaced by the next save.
    /// </summary>
    public sealed class LauncherSettingsStore
    {
        public LauncherSettingsStore(string root)
        {
            Path = System.IO.Path.Combine(root, "settings.json");
        }

        public string Path { get; }

        /// <summary>
        /// Settings written by a newer launcher are not read: their meaning may have
        /// changed, so falling back to defaults beats misreading them. Saving then
        /// overwrites them.
        /// </summary>
        public LauncherSettings Load(BgSetIni legacy)
        {
            try
            {
                if (File.Exists(Path))
                {
                    LauncherSettings parsed = JsonFile.Read<LauncherSettings>(Path);
                    // Only schema version 1 is read. A null result or any other version falls
                    // through to the defaults below, the same as a missing file.
                    if (parsed != null && parsed.SchemaVersion == 1)
                    {
                        return parsed;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                                       || e is SerializationException)
            {
                // Defaults cover it; the next save replaces the file.
            }

            // Only Host is carried over from bgset.ini; every other setting starts at its default.
            return new LauncherSettings { Host = legacy.Host };
        }

        public void Save(LauncherSettings settings)
        {
            try
            {
                // Creates the root folder on the first save and does nothing when it already
                // exists.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                JsonFile.Write(Path, settings);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Only I/O and access errors are wrapped; other exceptions from writing pass
                // through unchanged.
                throw new ProfileStoreException($"Can't save {Path}: {e.Message}", e);
            }
        }
    }
}
