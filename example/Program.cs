// The host application's part: builds a package installer or a suite installer through
// PackageInstaller and BuildSuite, the way a host calls them (Start, Poll, Finalize).
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PackageInstallerSupport;

namespace PackageInstallerExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 3 && args[0] == "installer")
            {
                return BuildInstaller(args[1], args[2], args.Skip(3).ToArray());
            }
            // At least one NAME VERSION ARCH triple must follow the mode. For example, nine
            // arguments give two packages, and a trailing partial triple falls through to the
            // usage text.
            if (args.Length >= 6 && args[0] == "suite" && (args[2] == "offline" || args[2] == "online") && (args.Length - 3) % 3 == 0)
            {
                return BuildSuiteInstaller(args[1], args[2] == "offline", args.Skip(3).ToArray());
            }
            Console.Error.WriteLine("usage: installer OUTDIR MAIN.nipkg [NATIVE.nipkg ...]");
            Console.Error.WriteLine("       suite OUTDIR offline|online NAME VERSION ARCH [NAME VERSION ARCH ...]");
            // Exit code 2 means bad arguments, kept apart from 1, which means the build reported
            // errors.
            return 2;
        }

        private static int BuildInstaller(string outputDir, string mainPackagePath, string[] nativePackagePaths)
        {
            using (var installer = new PackageInstaller("Example installer", "Installs the example product", "Example product",
                                                        "Example product description", "1", mainPackagePath, true, nativePackagePaths))
            {
                Task task;
                installer.StartPackageInstallerBuild(out task, outputDir, false);
                // With no task there is nothing to poll: the loop is skipped and only the errors
                // are reported.
                bool isCompleted = task == null;
                bool isCancelled = false;
                while (!isCompleted)
                {
                    Thread.Sleep(100);
                    installer.PollPackageInstallerBuild(ref task, false, out string statusText, out double statusPercent, out isCompleted, out isCancelled);
                    Console.WriteLine("{0,5:0.0}% {1}", statusPercent, statusText);
                }
                bool finished = installer.FinalizePackageInstallerBuild(task, 60);
                installer.GetExportedPackages(out string[] exportedPackages);
                installer.GetErrors(out string[] errors);
                // A build counts only if it finished within the timeout, a task was started and it
                // was not cancelled.
                Console.WriteLine(finished && task != null && !isCancelled ? "Installer built" : "Installer not built");
                Array.ForEach(exportedPackages, path => Console.WriteLine("exported: " + path));
                Array.ForEach(errors, error => Console.WriteLine("error: " + error));
                // The exit code follows only the error list, not the "Installer built" line.
                return errors.Length == 0 ? 0 : 1;
            }
        }

        private static int BuildSuiteInstaller(string outputDir, bool isOffline, string[] packages)
        {
            // The flat list is split by position. For example, "a 1 x b 2 y" gives names [a, b],
            // versions [1, 2] and architectures [x, y].
            string[] names = packages.Where((value, index) => index % 3 == 0).ToArray();
            string[] versions = packages.Where((value, index) => index % 3 == 1).ToArray();
            string[] architectures = packages.Where((value, index) => index % 3 == 2).ToArray();
            using (var suite = new BuildSuite())
            {
                for (int index = 0; index < names.Length; index++)
                {
                    Task feedSearch;
                    // Each search only reports whether a feed exists; the result does not change
                    // what is built.
                    suite.StartDoesFeedExist(out feedSearch, names[index], versions[index]);
                    bool feedExists, isCompleted, isCancelled, isFaulted;
                    do
                    {
                        Thread.Sleep(50);
                        suite.PollDoesFeedExist(ref feedSearch, false, out feedExists, out isCompleted, out isCancelled, out isFaulted);
                    }
                    while (!isCompleted && !isCancelled && !isFaulted);
                    // Exception is read only when the search faulted.
                    Console.WriteLine("{0} {1}: {2}", names[index], versions[index],
                                      isFaulted ? "search failed: " + feedSearch.Exception.GetBaseException().Message : feedExists ? "found" : "not found");
                }

                Task buildTask;
                // Every package gets an empty user-visible name; the suite tests expect the
                // release's own name in the manifest then.
                suite.StartBuildSuite(out buildTask, names, versions, architectures, names.Select(name => string.Empty).ToArray(), outputDir, isOffline);
                string statusText;
                double statusPercent;
                bool isBuilt, isBuildCancelled, isBuildFaulted;
                do
                {
                    Thread.Sleep(100);
                    suite.PollBuildSuite(ref buildTask, false, out statusText, out statusPercent, out isBuilt, out isBuildCancelled, out isBuildFaulted);
                    Console.WriteLine("{0,5:0.0}% {1}", statusPercent, statusText);
                }
                while (!isBuilt && !isBuildCancelled && !isBuildFaulted);
                suite.GetErrors(out string[] errors);
                // Exception is read only when the build is neither built nor cancelled, which the
                // loop above leaves as the faulted case.
                Console.WriteLine("Suite {0}", isBuilt ? "built" : isBuildCancelled ? "cancelled" : "failed: " + buildTask.Exception.GetBaseException().Message);
                Array.ForEach(errors, error => Console.WriteLine("error: " + error));
                return isBuilt && errors.Length == 0 ? 0 : 1;
            }
        }
    }
}
