/*
 * Tests File32's copying and moving against real files in a throwaway temp tree. xUnit builds a
 * new instance for each test, so the constructor sets up two files and an empty dest folder before
 * every test, and Dispose removes the tree afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BraneRen.Tests
{
    public class File32Tests : IDisposable
    {
        private readonly string root;
        private readonly string dest;
        private readonly List<string> files = new List<string>();

        public File32Tests()
        {
            // A random folder name keeps separate runs from touching each other's files.
            root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            dest = Path.Combine(root, "dest");
            Directory.CreateDirectory(dest);

            // One file in each of two folders, as a scan of two locations finds them.
            foreach (string folder in new[] { "a", "b" })
            {
                Directory.CreateDirectory(Path.Combine(root, folder));
                // The names a.txt and b.txt differ, so both files fit in dest side by side.
                string file = Path.Combine(root, folder, folder + ".txt");
                File.WriteAllText(file, "contents of " + folder);
                files.Add(file);
            }
        }

        public void Dispose()
        {
            // The delete is recursive, so the copies in dest are removed along with everything
            // else.
            Directory.Delete(root, true);
        }

        [Fact]
        public void CopyFilesPutsCopiesInDestinationAndKeepsOriginals()
        {
            new File32().CopyFiles(files, dest);

            foreach (string file in files)
            {
                Assert.True(File.Exists(file));
                // The test compares contents rather than just checking that the file exists, so an
                // empty or wrong copy fails.
                Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(dest, Path.GetFileName(file))));
            }
        }

        [Fact]
        public void MoveFilesTakesFilesIntoDestination()
        {
            new File32().MoveFiles(files, dest);

            Assert.False(File.Exists(files[0]));
            Assert.False(File.Exists(files[1]));
            Assert.Equal("contents of a", File.ReadAllText(Path.Combine(dest, "a.txt")));
            Assert.Equal("contents of b", File.ReadAllText(Path.Combine(dest, "b.txt")));
        }
    }
}
