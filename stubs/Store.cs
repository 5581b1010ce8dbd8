// Stand-in for the package manager SDK's store client (NationalInstruments.PackageManagement.Store
// and .Store.Models): instead of the product store service, it searches the JSON catalog of
// releases that the PACKAGE_STORE setting names. No registry serves the real client.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.Store.Models;

namespace NationalInstruments.PackageManagement.Store.Models
{
    public class StoreParameters
    {
        public string PackageName { get; set; }
    }

    public class StoreFeed
    {
        public string Path { get; set; }
    }

    public class StoreItemPackageSearchMajorRelease
    {
        public string Name { get; set; }
        public string VirtualProductPackageName { get; set; }
        public string VirtualProductPackageVersion { get; set; }
        public List<StoreFeed> Feeds { get; set; } = new List<StoreFeed>();
    }

    public class StorePackageSearchResponse
    {
        public List<StoreItemPackageSearchMajorRelease> Results { get; set; } = new List<StoreItemPackageSearchMajorRelease>();
    }
}

namespace NationalInstruments.PackageManagement.Store
{
    public class ProxyAuthenticationRequiredEventArgs : EventArgs
    {
        public string ProxyUrl { get; set; }
        public bool Handled { get; set; }
    }

    public class StoreServiceDefinitionFactory
    {
        public StoreServiceDefinitionFactory(string application, string storeKey)
        {
        }
    }

    public class StoreApi : IDisposable
    {
        private List<StoreItemPackageSearchMajorRelease> m_catalog;

        public StoreApi(string userAgent)
        {
        }

        // Never raised: there is no authenticating proxy here.
#pragma warning disable CS0067
        public event EventHandler<ProxyAuthenticationRequiredEventArgs> ProxyAuthenticationRequired;
#pragma warning restore CS0067

        public async Task InitAsync(StoreServiceDefinitionFactory serviceDefinitionFactory, CultureInfo culture)
        {
            string catalogPath = Environment.GetEnvironmentVariable("PACKAGE_STORE");
            try
            {
                using (FileStream catalog = File.OpenRead(catalogPath))
                {
                    m_catalog = await JsonSerializer.DeserializeAsync<List<StoreItemPackageSearchMajorRelease>>(catalog);
                }
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is UnauthorizedAccessException || e is JsonException)
            {
                throw new NIPkgException(string.Format("The store catalog '{0}' (PACKAGE_STORE) can't be read: {1}", catalogPath, e.Message));
            }
        }

        public Task<StorePackageSearchResponse> SearchPackageAsync(StoreParameters parameters)
        {
            return Task.FromResult(new StorePackageSearchResponse
            {
                Results = m_catalog.Where(release => string.Equals(release.VirtualProductPackageName, parameters.PackageName, StringComparison.OrdinalIgnoreCase)).ToList()
            });
        }

        public void Dispose()
        {
            m_catalog = null;
        }
    }
}
