using System;
using System.IO;

namespace ModuleTestTool.Tests
{
    /// <summary>
    /// Runs a test in a new empty folder as the working directory, where the program reads and
    /// writes its files, and restores the previous one afterwards.
    /// </summary>
    internal sealed class TemporaryWorkingDirectory : IDisposable
    {
        private readonly string _previous = Environment.CurrentDirectory;

        public TemporaryWorkingDirectory()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mtt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Environment.CurrentDirectory = Path;
        }

        public string Path { get; }

        public void Dispose()
        {
            Environment.CurrentDirectory = _previous;
            Directory.Delete(Path, true);
        }
    }
}
