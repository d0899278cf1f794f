/*
 * Gives each test instance its own uniquely named folder under the system temp path, created in
 * the constructor and deleted recursively on disposal.
 */
using System;
using System.IO;

namespace Outrun.Tests {
    // A fresh folder for one test, removed afterwards.
    public class TempFolder : IDisposable {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "outrun-test-" + Guid.NewGuid().ToString("N"));
        protected TempFolder() { Directory.CreateDirectory(Dir); }
        protected string Write(string relative, byte[] data) {
            string path = Path.Combine(Dir, relative); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, data); return path;
        }
        /// <summary>
        /// Only IOException is swallowed, which leaves the folder behind rather than failing the
        /// test.
        /// </summary>
        public virtual void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }
}
