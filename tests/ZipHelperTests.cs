/*
 * Exercises ZipHelper on a small temp tree: a DBCache folder that holds a.txt and sub/b.txt.
 * MakeTree and AssertTree are shared with SendTests, which zips the same tree through the program.
 * The tests cover zipping one file with progress, zipping a folder and unpacking it three ways, an
 * entry whose name climbs with ../, and missing sources.
 */
using System;
using System.IO;
using FeedBack;
using Xunit;

namespace FeedBack.Tests
{
    public class ZipHelperTests
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "zh" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Returns the DBCache path; callers zip that folder, so the entry names begin with
        /// DBCache/.
        /// </summary>
        internal static string MakeTree(string root)
        {
            string dir = Path.Combine(root, "DBCache");
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "beta");
            return dir;
        }

        /// <summary>
        /// Takes the folder an archive was extracted into, not the DBCache folder itself.
        /// </summary>
        internal static void AssertTree(string dir)
        {
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "DBCache", "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(dir, "DBCache", "sub", "b.txt")));
        }

        [Fact]
        public void ZipFileRoundTripsAndReportsProgress()
        {
            string dir = MakeTree(root);
            string file = Path.Combine(dir, "a.txt");
            string zip = Path.Combine(root, "a.zip");
            int last = 0;
            // Uses level 9; the callback keeps only the last reported percentage, which must end
            // at 100.
            ZipHelper.ZipFile(file, zip, 9, (s, e) => last = e.ProgressPercentage);
            Assert.Equal(100, last);
            // The entry name is the bare file name a.txt, with no folder part.
            Assert.Equal(File.ReadAllBytes(file), ZipHelper.UnZipInnerFile(zip, "a.txt"));
        }

        [Fact]
        public void ZipDirectoryNamesEntriesFromFolderAndUnzipsBack()
        {
            string dir = MakeTree(root);
            string zip = Path.Combine(root, "out", "tree.zip");
            // The out folder does not exist yet, so ZipDirectory has to create the target's
            // folder.
            ZipHelper.ZipDirectory(dir, zip);

            string one = Path.Combine(root, "one");
            Assert.True(ZipHelper.UnZipFile(zip, one, null));
            AssertTree(one);

            string two = Path.Combine(root, "two");
            Assert.True(ZipHelper.UnZipFiles(zip, two));
            AssertTree(two);

            string three = Path.Combine(root, "three");
            // Extracts one entry, named with forward slashes, keeping its path under three and
            // writing no other entries.
            ZipHelper.UnZipInnerFile(zip, "DBCache/sub/b.txt", three);
            Assert.Equal("beta", File.ReadAllText(Path.Combine(three, "DBCache", "sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(three, "DBCache", "a.txt")));
        }

        [Fact]
        public void UnzipKeepsEntriesInsideTheFolder()
        {
            Directory.CreateDirectory(root);
            string zip = Path.Combine(root, "up.zip");
            using (FileStream fs = File.Create(zip))
            {
                // Builds an archive with a single entry named ../up.txt; the using closes the
                // stream so the archive is complete before it is read.
                ZipHelper.ZipStream(new MemoryStream(new byte[] { 1 }), fs, "../up.txt", 6, null);
            }
            string dir = Path.Combine(root, "in");
            // All three extract routes run into root/in, and none may write up.txt into root above
            // it; their return values are ignored.
            ZipHelper.UnZipFile(zip, dir, null);
            ZipHelper.UnZipFiles(zip, dir);
            ZipHelper.UnZipInnerFile(zip, "../up.txt", dir);
            Assert.False(File.Exists(Path.Combine(root, "up.txt")));
        }

        [Fact]
        public void MissingSourcesThrow()
        {
            // Missing sources surface as exceptions rather than as a false result.
            Assert.Throws<FileNotFoundException>(() => ZipHelper.ZipFile(Path.Combine(root, "none"), Path.Combine(root, "x.zip")));
            Assert.Throws<DirectoryNotFoundException>(() => ZipHelper.ZipDirectory(Path.Combine(root, "none"), Path.Combine(root, "x.zip")));
        }
    }
}
