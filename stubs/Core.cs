// Stand-in for the package manager SDK's core (NationalInstruments.PackageManagement.Core): the
// package manager (no session state), version comparison, package identities and the SDK's
// exception. No registry serves the real SDK; this one finds packages in the folders that
// PACKAGE_FEEDS names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NationalInstruments.PackageManagement.Core
{
    public enum NIPkgCompareOperatorType
    {
        kNIPkgEqualThanCompareOperator,
        kNIPkgGreaterThanCompareOperator
    }

    // The stand-in keeps no session: packages are looked up in the feed folders when needed.
    public class PackageManager : IDisposable
    {
        public PackageManager(object options)
        {
        }

        public void InitializeSession(string applicationName, string applicationVersion)
        {
        }

        public void FinalizeSession()
        {
        }

        public void Dispose()
        {
        }

        public bool CompareVersions(string left, NIPkgCompareOperatorType compareOperator, string right)
        {
            int comparison = CompareVersions(left, right);
            return compareOperator == NIPkgCompareOperatorType.kNIPkgEqualThanCompareOperator ? comparison == 0 : comparison > 0;
        }

        // Compares the numeric parts of two versions in turn; a missing part counts as 0.
        internal static int CompareVersions(string left, string right)
        {
            long[] leftParts = NumericParts(left);
            long[] rightParts = NumericParts(right);
            for (int index = 0; index < Math.Max(leftParts.Length, rightParts.Length); index++)
            {
                long leftPart = index < leftParts.Length ? leftParts[index] : 0;
                long rightPart = index < rightParts.Length ? rightParts[index] : 0;
                if (leftPart != rightPart)
                {
                    return leftPart.CompareTo(rightPart);
                }
            }
            return 0;
        }

        private static long[] NumericParts(string version)
        {
            return (version ?? string.Empty).Split(new[] { '.', '-', '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => long.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out long number) ? number : 0)
                .ToArray();
        }
    }

    public class NIPkgException : Exception
    {
        public NIPkgException(string message) : base(message)
        {
        }

        public string GetErrorDescription(PackageManager packageManager, CultureInfo culture)
        {
            return Message;
        }
    }

    public class PackageId
    {
        public PackageId(string name, string version, string architecture)
        {
            Name = name;
            Version = version;
            Architecture = architecture;
        }

        public string Name { get; }
        public string Version { get; }
        public string Architecture { get; }

        public override string ToString()
        {
            return Name + "_" + Version + "_" + Architecture;
        }

        // A package file is named <name>_<version>_<architecture>.nipkg.
        internal static PackageId FromFile(string path)
        {
            string[] parts = Path.GetFileNameWithoutExtension(path).Split(new[] { '_' }, 3);
            return new PackageId(parts[0], parts.Length > 1 ? parts[1] : string.Empty, parts.Length > 2 ? parts[2] : string.Empty);
        }

        // The package files in the feed folders that match this identity: an empty version or
        // architecture matches any, and of several matches the newest version is taken.
        internal string FindIn(IEnumerable<string> feedFolders)
        {
            string found = feedFolders.Where(Directory.Exists)
                .SelectMany(folder => Directory.GetFiles(folder, "*.nipkg"))
                .Where(file => Matches(FromFile(file)))
                .OrderByDescending(file => FromFile(file).Version, Comparer<string>.Create(PackageManager.CompareVersions))
                .FirstOrDefault();
            if (found == null)
            {
                throw new NIPkgException(string.Format("Package {0} was not found in the feeds {1}.", this, string.Join(", ", feedFolders)));
            }
            return found;
        }

        internal static IEnumerable<string> RegisteredFeeds()
        {
            string feeds = Environment.GetEnvironmentVariable("PACKAGE_FEEDS") ?? string.Empty;
            return feeds.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
        }

        private bool Matches(PackageId other)
        {
            return other.Name == Name &&
                (string.IsNullOrEmpty(Version) || PackageManager.CompareVersions(other.Version, Version) == 0) &&
                (string.IsNullOrEmpty(Architecture) || other.Architecture == Architecture);
        }
    }

    public static class ProxyCredentialsHelper
    {
        // No dialog here: nothing is entered, so the proxy request stays unhandled.
        public static bool PromptForCredentials(string proxyUrl, string applicationName, CultureInfo culture, IntPtr ownerWindow)
        {
            return false;
        }
    }
}
