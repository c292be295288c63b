using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalveNex.Tests
{
    /// <summary>A folder of its own for each test; Store.Folder points into it, never at the user's.</summary>
    public abstract class TempFolder : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "ralvenex-test-" + Guid.NewGuid().ToString("N"));
        readonly Func<string> before = Store.FolderGetter;

        protected TempFolder()
        {
            Directory.CreateDirectory(Folder);
            Store.FolderGetter = () => Folder;
        }

        public void Dispose()
        {
            Store.FolderGetter = before;
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
