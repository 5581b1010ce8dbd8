/*
 * Exercises PackageInstaller against package files made in a per-test temporary folder, one of
 * whose subfolders is the only feed that PACKAGE_FEEDS names. Each package is a small text file
 * named name_version_architecture.nipkg, and each test reads the outcome back from the exported
 * files, manifest.txt, the exported-package list and the collected errors. The Build helper runs
 * Start and then Finalize, and returns Finalize's result as the build's success.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PackageInstallerSupport;
using Xunit;

// The tests set the process-wide PACKAGE_FEEDS and PACKAGE_STORE settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PackageInstallerSupport.Tests
{
    public class PackageInstallerTests : IDisposable
    {
        /// <summary>
        /// Everything a test writes, including the feed and the output folders, lives under this
        /// root and is deleted in Dispose.
        /// </summary>
        private readonly string m_root = Directory.CreateTempSubdirectory("installer-tests").FullName;

        public PackageInstallerTests()
        {
            Directory.CreateDirectory(Path.Combine(m_root, "feed"));
            // A single folder is registered, so no path separator is needed in the value.
            Environment.SetEnvironmentVariable("PACKAGE_FEEDS", Path.Combine(m_root, "feed"));
        }

        public void Dispose()
        {
            Directory.Delete(m_root, true);
        }

        /// <summary>
        /// The file holds its own name as content. Its folder is created on demand, so tests can
        /// put packages in either pkgs or feed.
        /// </summary>
        private string MakePackage(string folder, string fileName)
        {
            string path = Path.Combine(m_root, folder, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, fileName);
            return path;
        }

        /// <summary>
        /// The installer name Installer and short description Short are what the manifest's first
        /// line shows as "Installer: Installer - Short".
        /// </summary>
        private PackageInstaller NewInstaller(string mainPath, params string[] nativePaths)
        {
            return new PackageInstaller("Installer", "Short", "Product", "Description", "1", mainPath, true, nativePaths);
        }

        /// <summary>
        /// Start's own result is ignored here, and Finalize is called with 10 even when Start
        /// failed; a test that needs Start's result calls it directly.
        /// </summary>
        private static bool Build(PackageInstaller installer, string outputDir, bool includeCertificate, out Task task)
        {
            installer.StartPackageInstallerBuild(out task, outputDir, includeCertificate);
            return installer.FinalizePackageInstallerBuild(task, 10);
        }

        [Fact]
        public void BuildExportsAndListsEveryPackage()
        {
            string main = MakePackage("pkgs", "app_1.0.0_windows_x64.nipkg");
            string native = MakePackage("pkgs", "driver_2.0.0_windows_x64.nipkg");
            MakePackage("feed", "runtime_3.0.0_windows_x64.nipkg");
            string output = Path.Combine(m_root, "out");
            // The native list ends with an empty path. The build must still export exactly three
            // packages (main, native and runtime), so that entry adds no package.
            using (PackageInstaller installer = NewInstaller(main, native, string.Empty))
            {
                // The arguments go in the order name, architecture, version, unlike a package file
                // name. The package is taken from the registered feed folder.
                installer.AddInstalledDependency("runtime", "windows_x64", "3.0.0");
                Assert.True(Build(installer, output, false, out Task task));

                installer.GetExportedPackages(out string[] exported);
                installer.GetErrors(out string[] errors);
                Assert.Empty(errors);
                string[] written = Directory.GetFiles(output, "*.nipkg");
                Assert.Equal(3, written.Length);
                // Both lists are sorted before comparing, because the exported list only has to
                // hold the same paths as the output folder, not in the same order.
                Assert.Equal(written.OrderBy(path => path), exported.OrderBy(path => path));
                Assert.Contains("Installer: Installer - Short", File.ReadAllText(Path.Combine(output, "manifest.txt")));

                double percent = 0;
                // Polls up to 50 times, 20 ms apart, until a nonzero percentage shows; every one
                // of these polls must already report the build completed.
                for (int tries = 0; tries < 50 && percent == 0; tries++)
                {
                    Thread.Sleep(20);
                    installer.PollPackageInstallerBuild(ref task, false, out string text, out percent, out bool isCompleted, out bool isCancelled);
                    Assert.True(isCompleted);
                }
                Assert.True(percent > 0);
            }
        }

        [Fact]
        public void CertificatePackageComesFromTheRegisteredFeeds()
        {
            string main = MakePackage("pkgs", "app_1.0.0_windows_x64.nipkg");
            // Two certificate versions sit in the feed. Compared part by part, 1.10.0 beats 1.0.0
            // at the second part (10 against 0), so only the newer one may be exported.
            MakePackage("feed", "ni-certificates_1.0.0_windows_all.nipkg");
            MakePackage("feed", "ni-certificates_1.10.0_windows_all.nipkg");
            string output = Path.Combine(m_root, "out");
            using (PackageInstaller installer = NewInstaller(main))
            {
                Assert.True(Build(installer, output, true, out Task task));
                Assert.True(File.Exists(Path.Combine(output, "ni-certificates_1.10.0_windows_all.nipkg")));
                Assert.False(File.Exists(Path.Combine(output, "ni-certificates_1.0.0_windows_all.nipkg")));
            }
        }

        [Fact]
        public void AbortCancelsTheBuild()
        {
            string main = MakePackage("pkgs", "app_1.0.0_windows_x64.nipkg");
            using (PackageInstaller installer = NewInstaller(main))
            {
                installer.StartPackageInstallerBuild(out Task first, Path.Combine(m_root, "first"), false);
                // Passing true as the abort flag cancels the token that this installer instance
                // keeps for all its builds.
                installer.PollPackageInstallerBuild(ref first, true, out _, out _, out _, out _);
                installer.FinalizePackageInstallerBuild(first, 10);

                // The token is shared by the instance, so a build started after the abort is
                // cancelled before its first package.
                Assert.False(Build(installer, Path.Combine(m_root, "second"), false, out Task second));
                installer.PollPackageInstallerBuild(ref second, false, out _, out _, out bool isCompleted, out bool isCancelled);
                installer.GetErrors(out string[] errors);
                Assert.True(isCompleted && isCancelled);
                // The collected error carries the wording of a cancelled operation, and the second
                // output folder gets no package.
                Assert.Contains(errors, error => error.Contains("canceled"));
                Assert.False(File.Exists(Path.Combine(m_root, "second", "app_1.0.0_windows_x64.nipkg")));
            }
        }

        [Fact]
        public void MissingPackageFileIsReported()
        {
            using (PackageInstaller installer = NewInstaller(Path.Combine(m_root, "missing_1.0.0_windows_x64.nipkg")))
            {
                // Start itself returns false when the main package file is missing, and the error
                // repeats the stub's "does not exist" message for that path.
                Assert.False(installer.StartPackageInstallerBuild(out Task task, Path.Combine(m_root, "out"), false));
                installer.GetErrors(out string[] errors);
                Assert.Contains(errors, error => error.Contains("missing_1.0.0_windows_x64.nipkg") && error.Contains("does not exist"));
            }
        }

        [Fact]
        public void PackageAbsentFromTheFeedsIsReported()
        {
            string main = MakePackage("pkgs", "app_1.0.0_windows_x64.nipkg");
            using (PackageInstaller installer = NewInstaller(main))
            {
                // No such package is in the feed, so the export fails with the stub's "not found"
                // message. Finalize then returns false and the error names
                // absent_1.0.0_windows_x64.
                installer.AddInstalledDependency("absent", "windows_x64", "1.0.0");
                Assert.False(Build(installer, Path.Combine(m_root, "out"), false, out Task task));
                installer.GetErrors(out string[] errors);
                Assert.Contains(errors, error => error.Contains("absent_1.0.0_windows_x64") && error.Contains("not found"));
            }
        }
    }
}
