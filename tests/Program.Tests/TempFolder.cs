using System;
using System.IO;

namespace StickCloud.Tests
{
    /// <summary>
    /// A source and a target folder under the temporary path, removed again on Dispose.
    /// </summary>
    class TempFolder : IDisposable
    {
        public string Root { get; }
        /// <summary>The source folder with a trailing separator, as AnalyzeButtonClick passes it.</summary>
        public string Source { get; }
        /// <summary>The target folder with a trailing separator, as AnalyzeButtonClick passes it.</summary>
        public string Target { get; }

        public TempFolder()
        {
            this.Root = Path.Combine(Path.GetTempPath(), "sync-" + Guid.NewGuid().ToString("N"));
            this.Source = Path.Combine(this.Root, "source") + Path.DirectorySeparatorChar;
            this.Target = Path.Combine(this.Root, "target") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(this.Source);
            Directory.CreateDirectory(this.Target);
        }

        /// <summary>Writes a file of the given length below root and returns its full path.</summary>
        public string Write(string root, string relativePath, int length, DateTime? lastWriteTime = null)
        {
            string path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[length]);
            if (lastWriteTime.HasValue)
            {
                File.SetLastWriteTime(path, lastWriteTime.Value);
            }
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(this.Root, true);
        }
    }
}
