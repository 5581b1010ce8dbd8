using System;
using System.IO;
using System.Threading.Tasks;
using PackageInstallerSupport;
using Xunit;

namespace PackageInstallerSupport.Tests
{
    public class BuildSuiteTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temporary root, which Dispose deletes with everything
        /// built under it.
        /// </summary>
        private readonly string m_root = Directory.CreateTempSubdirectory("suite-tests").FullName;
        private readonly BuildSuite m_suite;

        public BuildSuiteTests()
        {
            string feed = Path.Combine(m_root, "feed");
            Directory.CreateDirectory(feed);
            // The file name carries the identity the stub feeds parse: split on '_' into at most
            // three parts, "tool_2.0.0_windows_x64" gives name tool, version 2.0.0 and
            // architecture windows_x64, with the architecture keeping its own underscore.
            File.WriteAllText(Path.Combine(feed, "tool_2.0.0_windows_x64.nipkg"), "tool");
            string catalog = Path.Combine(m_root, "store.json");
            // Backslashes in the feed path are doubled so that a Windows path survives as a JSON
            // string; the other three feeds are bare relative names that don't exist as folders.
            File.WriteAllText(catalog, "[" +
                Release("Old Tool", "tool", "1.0.0", "old-feed") + "," +
                Release("Newer Tool", "tool", "3.0.0", "newer-feed") + "," +
                Release("Exact Tool", "tool", "2.0.0", feed.Replace("\\", "\\\\")) + "," +
                Release("Other", "Other", "1.0.0", "other-feed") + "]");
            // The setting is process-wide; PackageInstallerTests turns off parallel test runs for
            // the assembly so that the two classes don't overwrite each other's settings.
            Environment.SetEnvironmentVariable("PACKAGE_STORE", catalog);
            m_suite = new BuildSuite();
        }

        public void Dispose()
        {
            m_suite.Dispose();
            Directory.Delete(m_root, true);
        }

        /// <summary>
        /// Doubled braces are the literal braces of one JSON object under string.Format, with a
        /// single feed per release.
        /// </summary>
        private static string Release(string name, string package, string version, string feed)
        {
            return string.Format("{{\"Name\": \"{0}\", \"VirtualProductPackageName\": \"{1}\", \"VirtualProductPackageVersion\": \"{2}\", \"Feeds\": [{{\"Path\": \"{3}\"}}]}}",
                                 name, package, version, feed);
        }

        /// <summary>
        /// Waiting on the task's wait handle blocks without throwing, unlike Task.Wait on a faulted
        /// task. The wait's result is ignored, and the poll must then report the search as
        /// completed.
        /// </summary>
        private bool FeedExists(string name, string version)
        {
            m_suite.StartDoesFeedExist(out Task search, name, version);
            ((IAsyncResult)search).AsyncWaitHandle.WaitOne(10000);
            m_suite.PollDoesFeedExist(ref search, false, out bool feedExists, out bool isCompleted, out bool isCancelled, out bool isFaulted);
            Assert.True(isCompleted);
            return feedExists;
        }

        /// <summary>
        /// Every package is asked for as windows_x64, and all builds write to the same out folder
        /// under the root.
        /// </summary>
        private Task Build(string[] names, string[] versions, string[] userVisibleNames, bool isOffline)
        {
            m_suite.StartBuildSuite(out Task build, names, versions, Array.ConvertAll(names, name => "windows_x64"), userVisibleNames,
                                    Path.Combine(m_root, "out"), isOffline);
            ((IAsyncResult)build).AsyncWaitHandle.WaitOne(10000);
            return build;
        }

        private string Manifest()
        {
            return File.ReadAllText(Path.Combine(m_root, "out", "manifest.txt"));
        }

        /// <summary>
        /// For tool, 2.0.0 matches a release exactly and 0.5 is older than releases in the catalog,
        /// so both report a feed. Nothing in the catalog reaches 4.0.0, so that case reports none.
        /// </summary>
        [Theory]
        [InlineData("tool", "2.0.0", true)]
        [InlineData("tool", "0.5", true)]
        [InlineData("tool", "4.0.0", false)]
        [InlineData("other", "1.0.0", false)]
        public void FeedExistsForAnExactOrNewerRelease(string name, string version, bool expected)
        {
            Assert.Equal(expected, FeedExists(name, version));
        }

        [Fact]
        public void OfflineSuiteBundlesFoundPackagesAndSkipsTheRest()
        {
            // The offline build copies the package found in the exact release's feed. The
            // user-visible name My Tool becomes the product name in the manifest, and absent,
            // which has no release, is left out without any error.
            Task build = Build(new[] { "tool", "absent" }, new[] { "2.0.0", "1.0.0" }, new[] { "My Tool", string.Empty }, true);
            m_suite.PollBuildSuite(ref build, false, out _, out _, out bool isCompleted, out _, out _);
            m_suite.GetErrors(out string[] errors);

            Assert.True(isCompleted);
            Assert.Empty(errors);
            Assert.True(File.Exists(Path.Combine(m_root, "out", "tool_2.0.0_windows_x64.nipkg")));
            Assert.Contains("Product: My Tool 2.0.0 preselect=True", Manifest());
            Assert.DoesNotContain("absent", Manifest());
        }

        [Fact]
        public void OnlineSuiteRefersToTheChosenReleasesFeeds()
        {
            // Online, nothing is copied. Each resolved request becomes a product that names its
            // release's feed and keeps the requested version: 2.0.0 picks Exact Tool and 1.5 picks
            // Newer Tool. The 9.0 request has no release that new and is left out, as is other.
            Task build = Build(new[] { "tool", "tool", "tool", "other" }, new[] { "2.0.0", "1.5", "9.0", "1.0.0" },
                               new[] { string.Empty, string.Empty, string.Empty, string.Empty }, false);
            m_suite.PollBuildSuite(ref build, false, out _, out _, out bool isCompleted, out _, out _);

            Assert.True(isCompleted);
            Assert.Empty(Directory.GetFiles(Path.Combine(m_root, "out"), "*.nipkg"));
            string manifest = Manifest();
            // The Product and Feed lines are consecutive lines of manifest.txt, which
            // File.WriteAllLines separates with Environment.NewLine.
            Assert.Contains("Product: Exact Tool 2.0.0 preselect=True" + Environment.NewLine + "  Feed: " + Path.Combine(m_root, "feed"), manifest);
            Assert.Contains("Product: Newer Tool 1.5 preselect=True" + Environment.NewLine + "  Feed: newer-feed", manifest);
            Assert.DoesNotContain("Old Tool", manifest);
            Assert.DoesNotContain("Other", manifest);
        }

        [Fact]
        public void AbortCancelsTheSuiteBuild()
        {
            // The token is shared by the instance: aborting a feed search cancels the build too.
            m_suite.StartDoesFeedExist(out Task search, "tool", "2.0.0");
            // Passing true as the abort flag cancels the instance's token while the search is
            // being polled.
            m_suite.PollDoesFeedExist(ref search, true, out _, out _, out _, out _);
            Task build = Build(new[] { "tool" }, new[] { "2.0.0" }, new[] { string.Empty }, true);
            m_suite.PollBuildSuite(ref build, false, out _, out _, out bool isCompleted, out bool isCancelled, out bool isFaulted);

            // A cancelled suite build reports cancelled but not completed, whereas a cancelled
            // PackageInstaller build reports both.
            Assert.True(isCancelled);
            Assert.False(isCompleted || isFaulted);
        }

        [Fact]
        public void SuiteErrorsAreReported()
        {
            // Arrays of differing lengths: nothing is built and nothing is reported.
            Task build = Build(new[] { "tool", "other" }, new[] { "2.0.0" }, new[] { string.Empty }, true);
            m_suite.PollBuildSuite(ref build, false, out _, out _, out bool isCompleted, out _, out _);
            m_suite.GetErrors(out string[] errors);
            Assert.True(isCompleted);
            Assert.Empty(errors);
            // No out folder is created, so the build stopped before any export began.
            Assert.False(Directory.Exists(Path.Combine(m_root, "out")));

            // A package that its release's feed lacks: the error is listed, the task completes.
            build = Build(new[] { "tool" }, new[] { "0.5" }, new[] { string.Empty }, true);
            m_suite.PollBuildSuite(ref build, false, out _, out _, out isCompleted, out _, out _);
            m_suite.GetErrors(out errors);
            Assert.True(isCompleted);
            // The message matches the stub's NIPkgException for a package the feed search can't
            // match: the feed holds only 2.0.0, and 2.0.0 does not compare equal to 0.5, so
            // tool_0.5_windows_x64 is not found.
            Assert.Contains(errors, error => error.Contains("tool_0.5_windows_x64") && error.Contains("not found"));

            // No store catalog set: the search faults.
            Environment.SetEnvironmentVariable("PACKAGE_STORE", null);
            build = Build(new[] { "tool" }, new[] { "2.0.0" }, new[] { string.Empty }, true);
            m_suite.PollBuildSuite(ref build, false, out _, out _, out isCompleted, out _, out bool isFaulted);
            Assert.True(isFaulted);
            // With PACKAGE_STORE unset, the catalog path is null, File.OpenRead throws an
            // ArgumentException, and the stub store rethrows it as an NIPkgException naming
            // PACKAGE_STORE. The next test's constructor sets the value again.
            Assert.Contains("PACKAGE_STORE", build.Exception.GetBaseException().Message);
        }
    }
}
