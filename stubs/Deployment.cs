// Stand-in for the package manager SDK's deployment API (NationalInstruments.PackageManagement.Deployment):
// package sources, products, and an export that copies the package files of each product into an
// output folder and writes a plain text manifest of the installer. No registry serves the real SDK.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    #region Sources

    public abstract class DeploymentSource
    {
        protected DeploymentSource(PackageId mainPackage)
        {
            MainPackage = mainPackage;
        }

        protected PackageId MainPackage { get; }

        public PackageId GetMainPackage()
        {
            return MainPackage;
        }

        // The package files this source stands for; a package that can't be had throws NIPkgException.
        internal abstract IEnumerable<string> GetPackageFiles();
    }

    public class InlinePackageSource : DeploymentSource
    {
        private readonly string m_path;

        public InlinePackageSource(string path, PackageManager packageManager) : base(PackageId.FromFile(path ?? string.Empty))
        {
            if (!File.Exists(path))
            {
                throw new NIPkgException(string.Format("Package file '{0}' does not exist.", path));
            }
            m_path = path;
        }

        internal override IEnumerable<string> GetPackageFiles()
        {
            return new[] { m_path };
        }
    }

    public class InlinePackageDependenciesSource : InlinePackageSource
    {
        public InlinePackageDependenciesSource(string path, PackageManager packageManager) : base(path, packageManager)
        {
        }

        public List<DeploymentSource> SourceDependenciesHandler { get; } = new List<DeploymentSource>();

        internal override IEnumerable<string> GetPackageFiles()
        {
            return base.GetPackageFiles().Concat(SourceDependenciesHandler.SelectMany(source => source.GetPackageFiles()));
        }
    }

    public class InstalledPackageDependenciesSource : DeploymentSource
    {
        public InstalledPackageDependenciesSource(PackageId package) : base(package)
        {
        }

        internal override IEnumerable<string> GetPackageFiles()
        {
            return new[] { MainPackage.FindIn(PackageId.RegisteredFeeds()) };
        }
    }

    public class AvailablePackageDependenciesSource : InstalledPackageDependenciesSource
    {
        public AvailablePackageDependenciesSource(PackageId package) : base(package)
        {
        }
    }

    public class FeedPackageSource : DeploymentSource
    {
        private readonly string m_feed;

        public FeedPackageSource(PackageId package, string feed) : base(package)
        {
            m_feed = feed;
        }

        internal override IEnumerable<string> GetPackageFiles()
        {
            return new[] { MainPackage.FindIn(new[] { m_feed }) };
        }
    }

    public class PartialSource : DeploymentSource
    {
        public PartialSource(PackageId package, string feed, string productName) : base(package)
        {
            Feed = feed;
        }

        internal string Feed { get; }

        // A partial product refers to its feed: no package file is bundled.
        internal override IEnumerable<string> GetPackageFiles()
        {
            return Enumerable.Empty<string>();
        }
    }

    #endregion Sources

    #region Products

    public abstract class DeployableProduct
    {
        protected DeployableProduct(string name, string description, string version)
        {
            Name = name;
            Version = version;
        }

        public bool Preselect { get; set; }
        internal string Name { get; }
        internal string Version { get; }
        internal abstract IEnumerable<DeploymentSource> Sources { get; }
    }

    public class SelfContainedProduct : DeployableProduct
    {
        private readonly List<DeploymentSource> m_sources;

        public SelfContainedProduct(string name, string description, string version, PackageId mainPackage, IEnumerable<DeploymentSource> sources)
            : base(name, description, version)
        {
            m_sources = sources.ToList();
        }

        public SelfContainedProduct(string name, string description, string version, DeploymentSource source)
            : this(name, description, version, source.GetMainPackage(), new[] { source })
        {
        }

        internal override IEnumerable<DeploymentSource> Sources => m_sources;
    }

    public class PartialProduct : DeployableProduct
    {
        private readonly PartialSource m_source;

        public PartialProduct(string name, string description, string version, PartialSource source)
            : base(name, description, version)
        {
            m_source = source;
        }

        internal override IEnumerable<DeploymentSource> Sources => new[] { m_source };
    }

    #endregion Products

    #region Deployment

    public class StoreApiConfiguration
    {
        public StoreApiConfiguration(Uri serviceLocatorUri, string storeApiKey, bool useStagingStore, string userAgent)
        {
        }
    }

    public class PackageDeploymentOptions
    {
        public PackageDeploymentOptions(bool allowUnsignedPackages, StoreApiConfiguration storeConfiguration, object reserved)
        {
        }
    }

    public class ProxyAuthenticationRequiredEventArgs : EventArgs
    {
        public string ProxyUrl { get; set; }
        public bool Handled { get; set; }
    }

    public class ExportedPackageEventArgs : EventArgs
    {
        public ExportedPackageEventArgs(string exportedPackagePath)
        {
            ExportedPackagePath = exportedPackagePath;
        }

        public string ExportedPackagePath { get; }
    }

    public class ExportProgress
    {
        public string Text { get; set; }
        public double Percentage { get; set; }
    }

    public class PackageDeployment : IDisposable
    {
        private readonly string m_installerName;
        private readonly string m_installerShortDescription;
        private readonly List<DeployableProduct> m_products = new List<DeployableProduct>();

        public PackageDeployment(string installerName, string installerShortDescription, DeployableProduct product, PackageManager packageManager, PackageDeploymentOptions options)
        {
            m_installerName = installerName;
            m_installerShortDescription = installerShortDescription;
            m_products.Add(product);
        }

        public PackageDeployment(PackageManager packageManager)
        {
        }

        // Never raised: there is no authenticating proxy here.
#pragma warning disable CS0067
        public event EventHandler<ProxyAuthenticationRequiredEventArgs> ProxyAuthenticationRequired;
#pragma warning restore CS0067
        public event EventHandler<ExportedPackageEventArgs> PackageExported;

        public void AddProducts(IEnumerable<DeployableProduct> products)
        {
            m_products.AddRange(products);
        }

        public Task Export(string outputDirectory, IProgress<ExportProgress> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() => ExportPackages(outputDirectory, progress, cancellationToken), cancellationToken);
        }

        private void ExportPackages(string outputDirectory, IProgress<ExportProgress> progress, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(outputDirectory);
            var manifest = new List<string>();
            if (m_installerName != null)
            {
                manifest.Add(string.Format("Installer: {0} - {1}", m_installerName, m_installerShortDescription));
            }
            int packageCount = m_products.SelectMany(product => product.Sources).SelectMany(source => source.GetPackageFiles())
                .Select(Path.GetFileName).Distinct().Count();
            var written = new HashSet<string>();
            foreach (DeployableProduct product in m_products)
            {
                manifest.Add(string.Format("Product: {0} {1} preselect={2}", product.Name, product.Version, product.Preselect));
                foreach (DeploymentSource source in product.Sources)
                {
                    if (source is PartialSource partialSource)
                    {
                        manifest.Add("  Feed: " + partialSource.Feed);
                    }
                    foreach (string packageFile in source.GetPackageFiles())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        string exportedPath = Path.Combine(outputDirectory, Path.GetFileName(packageFile));
                        if (written.Add(exportedPath))
                        {
                            manifest.Add("  Package: " + Path.GetFileName(packageFile));
                            File.Copy(packageFile, exportedPath, true);
                            PackageExported?.Invoke(this, new ExportedPackageEventArgs(exportedPath));
                            progress?.Report(new ExportProgress { Text = "Exported " + Path.GetFileName(packageFile), Percentage = 100.0 * written.Count / packageCount });
                        }
                    }
                }
            }
            File.WriteAllLines(Path.Combine(outputDirectory, "manifest.txt"), manifest);
        }

        public void Dispose()
        {
            PackageExported = null;
        }
    }

    #endregion Deployment
}
