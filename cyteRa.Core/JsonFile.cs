using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml;

namespace cyteRa.Core
{
    /// <summary>
    /// Reads and writes the launcher's [DataContract] JSON files. A damaged file throws
    /// SerializationException, which the callers catch.
    /// </summary>
    public static class JsonFile
    {
        public static T Read<T>(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                try
                {
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
                }
                catch (Exception e) when (e is XmlException || e.InnerException is XmlException)
                {
                    // Mono lets the reader's XmlException through, bare or inside a
                    // TargetInvocationException, where .NET wraps it in a SerializationException.
                    throw new SerializationException(e.GetBaseException().Message, e);
                }
            }
        }

        public static void Write<T>(string path, T value)
        {
            using (var buffer = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(buffer, value);
                WriteAtomically(path, buffer.ToArray());
            }
        }

        /// <summary>
        /// Writes a temporary file beside the target and moves it over the target, so a reader
        /// sees either the old or the new content, never half of it.
        /// </summary>
        public static void WriteAtomically(string path, byte[] content)
        {
            string temporary = path + ".tmp";
            File.WriteAllBytes(temporary, content);
            if (File.Exists(path))
            {
                File.Replace(temporary, path, null);
            }
            else
            {
                File.Move(temporary, path);
            }
        }
    }
}
