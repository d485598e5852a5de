/*
 * Gives each test its own folder under the system temp path, named with a fresh GUID. It creates
 * files there by relative path and deletes the whole folder on Dispose. Test parallelization is
 * turned off for the whole assembly.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cyteRa.Tests
{
    /// <summary>A fresh folder for one test, removed afterwards.</summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cyteRa-" + Guid.NewGuid().ToString("N"));

        public string File(string relative, string content)
        {
            string full = System.IO.Path.Combine(Path, relative);
            // Creates the parent folders first, so nested relative paths work.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            System.IO.File.WriteAllText(full, content);
            return full;
        }

        public void Dispose()
        {
            // The delete is recursive, so everything the test made goes with the folder.
            Directory.Delete(Path, true);
        }
    }
}
