/*
 * Builds installers and package suites by driving the package management library's deployment
 * export from a caller that polls for progress. PackageInstaller gathers dependency sources, with
 * the main package first, into one self-contained product. Its StartPackageInstallerBuild begins
 * an export, and callers then poll and finalize it. BuildSuite looks up each requested package in
 * the online store to find its feed, wraps the matches as products and exports them together. Both
 * classes expose a Start/Poll pair around a Task and share one cancellation source per instance.
 * They record failures as text for GetErrors instead of throwing them to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using NationalInstruments.PackageManagement.Deployment;
using NationalInstruments.PackageManagement.Core;
using System.Globalization;
using System.Diagnostics;
using NationalInstruments.PackageManagement.Store;
using NationalInstruments.PackageManagement.Store.Models;

#pragma warning disable 1591
namespace PackageInstallerSupport
{
    /// <summary>
    /// Collects the main package and its dependencies into DependentPackages, then exports them as
    /// one installer. The calls follow the order: constructor, optional Add*Dependency calls,
    /// StartPackageInstallerBuild, repeated PollPackageInstallerBuild,
    /// FinalizePackageInstallerBuild, then GetErrors and GetExportedPackages.
    /// </summary>
    public class PackageInstaller : IDisposable
    {
        //PackageManager
        private PackageManager m_PackageManager;

        //List of packages to deploy
        private List<DeploymentSource> DependentPackages = new List<DeploymentSource>();

        //List of all packages exported
        private List<string> m_exportedPackages = new List<string>();

        // Deployment asynchronous operation we are currently performing
        private PackageDeployment deployment;

        // Getters for progress polling
        public string ProgressText { get; private set; }
        /// <summary>
        /// Both progress values are written by the export's progress callback and read back by
        /// PollPackageInstallerBuild; they hold the last reported values and stay at their defaults
        /// until the first report arrives.
        /// </summary>
        public double ProgressPercent { get; private set; }

        //Errors for the overall session
        private List<string> m_ErrorsList = new List<string>();

        //Data structure for packageInstaller
        private class InstallerData
        {
            internal string installerName;
            internal string installerShortDescription;
            internal string productName;
            internal string productDescription;
            internal string productMajorVersion;
        }

        /// <summary>
        /// Filled once by the constructor and read in StartPackageInstallerBuild, when the product
        /// and the deployment are created.
        /// </summary>
        private InstallerData packageInstallerData = new InstallerData();
        /// <summary>
        /// One source serves the whole instance; once cancelled it stays cancelled, so any export
        /// started afterwards gets an already-cancelled token.
        /// </summary>
        private CancellationTokenSource cancellationToken = new CancellationTokenSource();

        #region Utilities
        public PackageInstaller(string installerName, string installerShortDescription, string productName, string productDescription,
                                string productMajorVersion, string mainPackagePath, bool includeDependenciesForMain, string[] nativePackagePaths )
        {
            // A failure anywhere here is recorded rather than thrown, so the object is still
            // returned and the caller must check GetErrors.
            try
            {
                packageInstallerData.installerName = installerName;
                packageInstallerData.installerShortDescription = installerShortDescription;
                packageInstallerData.productName = productName;
                packageInstallerData.productDescription = productDescription;
                packageInstallerData.productMajorVersion = productMajorVersion;
                // The session opened here is closed by FinalizeSession in Dispose.
                m_PackageManager = new PackageManager(null);
                m_PackageManager.InitializeSession(GetType().Assembly.GetName().Name, GetType().Assembly.GetName().Version.ToString());

                // The main package is added first, and later code relies on it sitting at index 0,
                // both for the cast below and for GetMainPackage in StartPackageInstallerBuild.
                AddInlineDependency(mainPackagePath, includeDependenciesForMain);
                foreach (String path in nativePackagePaths)
                {
                    // Empty entries are skipped, so a caller can pass a fixed-size array with
                    // unused slots.
                    if (path != string.Empty)
                    {
                        ((InlinePackageDependenciesSource)DependentPackages[0]).SourceDependenciesHandler.Add(new InlinePackageSource(path, m_PackageManager));
                        // Each native package is added twice: once to the dependency handler of
                        // the main package's source, and once as a separate entry without its own
                        // dependencies. The cast above succeeds only when
                        // includeDependenciesForMain was true; otherwise the InvalidCastException
                        // is recorded by HandleExceptions.
                        AddInlineDependency(path, false);
                    }
                }
            }
            catch (Exception e)
            {
                HandleExceptions(e); 
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The session is finalized before the manager is disposed, because the manager is
            // still needed for that call.
            m_PackageManager?.FinalizeSession();
            if (disposing)
            {
                m_PackageManager?.Dispose();
                // The deployment exists only after StartPackageInstallerBuild has created it,
                // hence the null check.
                deployment?.Dispose();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void AddInlineDependency(String packagePath, bool includeDependencies)
        {
            try
            {
                InlinePackageSource source;

                // With includeDependencies the source is a dependencies source, which also carries
                // its packages' dependencies and accepts extra inline sources through
                // SourceDependenciesHandler, as the constructor uses.
                if(includeDependencies)
                {
                    source = new InlinePackageDependenciesSource(packagePath, m_PackageManager);
                }
                else
                {
                    source = new InlinePackageSource(packagePath, m_PackageManager);
                }

                DependentPackages.Add(source);
            }
            catch (Exception e)
            {
                HandleExceptions(e);
            }
        }

        // Converts an ini dependency to an installed dependency source
        public void AddInstalledDependency(String packageName, String architecture, String displayVersion)
        {
            try 
            {
                // PackageId takes its arguments in the order name, version, architecture, unlike
                // this method's parameter order.
                InstalledPackageDependenciesSource source = new InstalledPackageDependenciesSource(new PackageId(packageName, displayVersion, architecture));
                DependentPackages.Add(source);
            }
            catch (Exception e)
            {
                HandleExceptions(e);
            }
        }

        private void IncludeCertificatePackage()
        {
            // Requested as an available package with an empty version and the windows_all
            // architecture, and appended after all other sources.
            PackageId certificatePackage = new PackageId("ni-certificates", string.Empty, "windows_all");
            DependentPackages.Add(new AvailablePackageDependenciesSource(certificatePackage));
        }
        #endregion Utilities

        #region PackageInstallerBuild
        /// <summary>
        /// Returns true once the export task has been started, not when it finishes; completion is
        /// observed through PollPackageInstallerBuild or FinalizePackageInstallerBuild. Returns
        /// false, with the error recorded, when setup or the start of the export fails, and
        /// deploymentExport is then null.
        /// </summary>
        public bool StartPackageInstallerBuild(out Task deploymentExport, string outputDir, bool includeCertificate )
        {
            deploymentExport = null;
            try
            {
                if (includeCertificate)
                {
                    IncludeCertificatePackage();
                }
                // Index 0 supplies the main package, while the whole list, including the main
                // entry and any certificate package, becomes the product's contents. An empty list
                // throws here, and the method returns false.
                SelfContainedProduct selfContainedProduct = new SelfContainedProduct(packageInstallerData.productName,
                    packageInstallerData.productDescription, packageInstallerData.productMajorVersion, DependentPackages[0].GetMainPackage(), DependentPackages);

                // Only the first call creates the deployment. Later calls on the same instance
                // reuse it, along with the product and options it was created with.
                if (deployment == null)
                {
                    
                    string userAgent = "PackageBuilder/19.0";
                    var serviceLocatorUri = new Uri("https://conduit-locator.example/locator/1/en/locations");
                    var storeApiKey = "YOUR_STORE_API_KEY";

                    StoreApiConfiguration storeConfig = new StoreApiConfiguration(serviceLocatorUri, storeApiKey, false, userAgent );
                    // The deployment options carry the store settings built above, and the same
                    // options object is passed to the deployment's constructor.
                    PackageDeploymentOptions configOptions = new PackageDeploymentOptions(false, storeConfig, null);

                    deployment = new PackageDeployment(packageInstallerData.installerName, packageInstallerData.installerShortDescription, selfContainedProduct, m_PackageManager, configOptions );
                }

                // When a proxy asks for credentials, the user is prompted with the process's main
                // window as the owner, and the event counts as handled only if the prompt returns
                // true.
                EventHandler<NationalInstruments.PackageManagement.Deployment.ProxyAuthenticationRequiredEventArgs> proxyAuthHandler = 
                    (sender, e) => {
                        e.Handled = ProxyCredentialsHelper.PromptForCredentials(e.ProxyUrl,
                                "Package Builder",
                                CultureInfo.CurrentUICulture,
                                Process.GetCurrentProcess().MainWindowHandle);
                    };

                EventHandler<ExportedPackageEventArgs> packageExportedHandler = 
                    (sender, e) => {
                        // Gathers each exported file path for GetExportedPackages; paths
                        // accumulate across builds on the same instance.
                        m_exportedPackages.Add(e.ExportedPackagePath);
                    };

                try
                {
                    deployment.ProxyAuthenticationRequired += proxyAuthHandler;
                    deployment.PackageExported += packageExportedHandler;
                    // Progress<T> posts each report to the synchronization context in effect when
                    // this line runs, so the two properties may be updated on that context rather
                    // than on the export's thread.
                    var progress = new Progress<ExportProgress>(obj =>
                                 {
                                     ProgressText = obj.Text;
                                     ProgressPercent = obj.Percentage;
                                 });
                     // Export only starts the task; the handlers stay attached until it ends.
                     deploymentExport = deployment.Export(outputDir, progress, cancellationToken.Token);
                }
                finally
                {
                    (deploymentExport ?? Task.CompletedTask).ContinueWith(exportTask =>
                    {
                        // Runs when the export task ends, or at once on Task.CompletedTask if
                        // Export threw, so the handlers are detached in both cases and are never
                        // left attached to the reused deployment.
                        deployment.ProxyAuthenticationRequired -= proxyAuthHandler;
                        deployment.PackageExported -= packageExportedHandler;
                    }, TaskContinuationOptions.ExecuteSynchronously);
                }
                return true;
            }
            catch (Exception e )
            {
                return HandleExceptions(e);
            }
        }

        /// <summary>
        /// Non-blocking status check for the caller's polling loop. abort only requests
        /// cancellation, and the task reports the result on a later poll. isCompleted comes from
        /// Task.IsCompleted, so it is also true for a faulted or cancelled export; isCancelled
        /// tells those cases apart only for cancellation.
        /// </summary>
        public void PollPackageInstallerBuild(ref Task deploymentExport, bool abort, out string statusText,
                                             out double statusPercent, out bool isCompleted, out bool isCancelled)
        {
            // The progress values are copied even when no task exists, so a caller always gets the
            // latest text and percentage.
            statusText = ProgressText;
            statusPercent = ProgressPercent;

            isCompleted = false;
            isCancelled = false;
   
            try
            {
                if (deploymentExport != null)
                {
                    if (abort && cancellationToken != null)
                    {
                        cancellationToken.Cancel();
                    }
                    isCompleted = deploymentExport.IsCompleted;
                    isCancelled = deploymentExport.IsCanceled;
                }
            }
            catch (Exception e)
            {
                HandleExceptions(e);
            }
        }

        /// <summary>
        /// Blocks for up to timeoutInSeconds, converted to milliseconds (30 gives 30000). It
        /// returns false on timeout, and also when the task faulted or was cancelled, since Wait
        /// then throws an AggregateException that HandleExceptions records. A null task returns
        /// true without waiting.
        /// </summary>
        public bool FinalizePackageInstallerBuild(Task deploymentExport, int timeoutInSeconds)
        {
            try
            {
                if(deploymentExport != null)
                {
                    // A timeout of 0 checks completion without waiting, and -1000 or any other
                    // negative product below -1 makes Wait throw ArgumentOutOfRangeException,
                    // which is recorded and reported as false.
                    return deploymentExport.Wait(timeoutInSeconds*1000);
                }
            }
            catch (Exception e)
            {
                return HandleExceptions(e);
            }
            return true;
        }

        #endregion PackageInstallerBuild

        #region Output

        public void GetErrors(out string[] errors)
        {
            errors = m_ErrorsList.ToArray();
        }

        // Returns the list of packages exported as a result of either a VIPP build or installer PPL build
        public void GetExportedPackages(out string[] exportedPkg)
        {
            // Returns a snapshot, so paths added later by a running export do not appear in an
            // array already returned.
            exportedPkg = m_exportedPackages.ToArray();
        }

        #endregion Output

        #region PrivateHelper

        /// <summary>
        /// Records the error text and returns false, so StartPackageInstallerBuild and
        /// FinalizePackageInstallerBuild report failure for every exception.
        /// </summary>
        private bool HandleExceptions(Exception e)
        {
            // Package exceptions are turned into localized text through the package manager rather
            // than using their Message.
            if ( e is NIPkgException pkgException)
            {
                m_ErrorsList.Add(pkgException.GetErrorDescription(m_PackageManager, CultureInfo.CurrentUICulture));
                return false;
            }
            if ( e is OperationCanceledException)
            {
                m_ErrorsList.Add("Operation Cancelled");
                return false;
            }
            if ( e is AggregateException aggregateException )
            {
                // Every inner exception is recorded and marked handled, so Handle does not rethrow
                // and the method returns false after logging all of them.
                aggregateException.Flatten().Handle(ex =>
                {
                    if ( ex is NIPkgException innerPkgException )
                    {
                        m_ErrorsList.Add(innerPkgException.GetErrorDescription(m_PackageManager, CultureInfo.CurrentUICulture));
                        return true;
                    }
                    else
                    {
                        m_ErrorsList.Add(ex.Message) ;
                        return true;
                    }
                });
                return false;
            }

            m_ErrorsList.Add(e.Message);
            return false;
        }
        #endregion PrivateHelper
    }

    /// <summary>
    /// Searches the store for each requested package's feed and exports the matching products
    /// together as one suite. Use StartDoesFeedExist/PollDoesFeedExist to check a single package,
    /// and StartBuildSuite/PollBuildSuite for the export. Exceptions are logged through an
    /// exception filter that never catches, so they still propagate or fault the task, and the
    /// logged text is read back with GetErrors.
    /// </summary>
    public class BuildSuite : IDisposable
    {
        // PackageManager
        private PackageManager m_packageManager;

        // Getters for progress polling
        public string ProgressText { get; private set; }
        public double ProgressPercent { get; private set; }

        // Errors for the overall session
        private List<string> m_errorsList = new List<string>();

        /// <summary>
        /// Holds the TLS switch value that was in effect before the constructor changed it;
        /// Dispose(true) writes it back.
        /// </summary>
        private bool m_previousSwitchSetting;


        /// <summary>
        /// Shared by the feed search and the suite build. A cancellation requested during one task
        /// also cancels the other and any later task on this instance.
        /// </summary>
        private CancellationTokenSource m_cancellationToken = null;

        #region Utilities
        public BuildSuite()
        {
            try
            {
                m_cancellationToken = new CancellationTokenSource();
                m_packageManager = new PackageManager(null);
                m_packageManager.InitializeSession(GetType().Assembly.GetName().Name, GetType().Assembly.GetName().Version.ToString());

                // The previous value is saved before the switch is set to false, so the
                // process-wide setting can be restored on dispose. TryGetSwitch leaves the saved
                // value false when the switch was never set.
                AppContext.TryGetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", out m_previousSwitchSetting);
                AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);

            }
            catch (Exception e) when (LogException(e))
            {
            }
        }

        /// <summary>
        /// The finalizer still calls FinalizeSession on the package manager, when the constructor
        /// created one, but skips disposing managed objects and restoring the TLS switch.
        /// </summary>
        ~BuildSuite()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            m_packageManager?.FinalizeSession();

            // The TLS switch is restored only on explicit disposal; the finalizer path leaves the
            // process-wide setting changed.
            if (disposing)
            {
                m_packageManager.Dispose();
                m_cancellationToken.Dispose();
                AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", m_previousSwitchSetting);
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion Utilities

        #region Select Files

        /// <summary>
        /// Returns the search task at once; its Result holds the feed URI and the product name, or
        /// two empty strings when no release matches.
        /// </summary>
        public void StartDoesFeedExist(out Task feedSearchTask, string packageName, string packageVersion)
        {
            feedSearchTask = GetFeedUriAndNameAsync(packageName, packageVersion, m_cancellationToken.Token);
        }

        public void PollDoesFeedExist(ref Task feedSearchTask, bool abort, out bool feedExists, out bool isCompleted, out bool isCancelled, out bool isFaulted)
        {
            isCompleted = false;
            isCancelled = false;
            isFaulted = false;
            feedExists = false;

            try
            {
                if (feedSearchTask != null)
                {
                    if (abort)
                    {
                        m_cancellationToken?.Cancel();
                    }

                    isCancelled = feedSearchTask.IsCanceled;
                    isFaulted = feedSearchTask.IsFaulted;
                    // isCompleted is true only for a successful finish, unlike PackageInstaller's
                    // poll, so Result below is read only when it cannot throw.
                    isCompleted = feedSearchTask.IsCompleted && !isFaulted && !isCancelled;

                    if (isCompleted)
                    {
                        var feedUriAndProductName = (feedSearchTask as Task<Tuple<string, string>>)?.Result;
                        string feedUri = feedUriAndProductName?.Item1;
                        // A feed exists when the first feed path of the chosen release is
                        // non-empty; the product name is ignored here.
                        feedExists = !string.IsNullOrEmpty(feedUri);
                    }
                }
            }
            catch (Exception e) when (LogException(e))
            {
            }
        }

        /// <summary>
        /// Runs one store search per call. The cancellation token is checked only after each await,
        /// so a cancel request takes effect once the current store call returns, and it ends the
        /// task as cancelled.
        /// </summary>
        private async Task<Tuple<string, string>> GetFeedUriAndNameAsync(string packageName, string packageVersion, CancellationToken cancellationToken)
        {
            EventHandler<NationalInstruments.PackageManagement.Store.ProxyAuthenticationRequiredEventArgs> proxyAuthHandler =
                (sender, e) =>
                {
                    e.Handled = ProxyCredentialsHelper.PromptForCredentials(e.ProxyUrl,
                            "LabVIEW",
                            CultureInfo.CurrentUICulture,
                            Process.GetCurrentProcess().MainWindowHandle);
                };

            OperatingSystem osInfo = Environment.OSVersion;
            string topLevelApplication = "LabVIEW/22.3";
            // The user agent joins the fixed application string with the OS version, for example
            // Major 10 and Minor 0 give "(Windows NT 10.0)" after the application part.
            string customStoreUserAgent = String.Format("{0} (Windows NT {1}.{2})",
                topLevelApplication,
                osInfo.Version.Major,
                osInfo.Version.Minor);

            using (var storeApi = new StoreApi(customStoreUserAgent))
            {
                try
                {
                    // Attached before InitAsync, so proxy prompts raised during initialization are
                    // also handled; the finally block below detaches the handler on every exit
                    // path.
                    storeApi.ProxyAuthenticationRequired += proxyAuthHandler;

                    var storeKey = "YOUR_STORE_API_KEY";
                    var serviceDefinitionFactory = new StoreServiceDefinitionFactory(topLevelApplication, storeKey);
                    await storeApi.InitAsync(serviceDefinitionFactory, CultureInfo.InvariantCulture);
                    cancellationToken.ThrowIfCancellationRequested();

                    var storeParameters = new StoreParameters
                    {
                        PackageName = packageName,
                    };
                    var searchResponse = await storeApi.SearchPackageAsync(storeParameters);
                    cancellationToken.ThrowIfCancellationRequested();

                    var release = SelectBestRelease(searchResponse, packageName, packageVersion);
                    // With no release, or a release without feeds, both values fall back to empty
                    // strings, which callers treat as "not found".
                    string feedUri = release?.Feeds.FirstOrDefault()?.Path ?? string.Empty;
                    string productName = release?.Name ?? string.Empty;
                    return new Tuple<string, string>(feedUri, productName);
                }
                finally
                {
                    storeApi.ProxyAuthenticationRequired -= proxyAuthHandler;
                }
            }
        }

        /// <summary>
        /// Prefers an exact version match. Otherwise it takes the first result, in the store's
        /// order, whose version is greater than the one requested, not the lowest such version. For
        /// example, a request for 2.0 against results ordered 3.0, 2.5 returns 3.0. Name matching
        /// is ordinal and case-sensitive, and null is returned when neither pass matches.
        /// </summary>
        private StoreItemPackageSearchMajorRelease SelectBestRelease(StorePackageSearchResponse searchResults, string packageName, string packageVersion)
        {
            var releaseWithPackageNameAndVersion =
                searchResults.Results.FirstOrDefault(r =>
                    r.VirtualProductPackageName.Equals(packageName, StringComparison.Ordinal) &&
                    m_packageManager.CompareVersions(r.VirtualProductPackageVersion, NIPkgCompareOperatorType.kNIPkgEqualThanCompareOperator, packageVersion));

            if (releaseWithPackageNameAndVersion == null)
            {
                releaseWithPackageNameAndVersion = searchResults.Results.FirstOrDefault(r =>
                    r.VirtualProductPackageName.Equals(packageName, StringComparison.Ordinal) &&
                    m_packageManager.CompareVersions(r.VirtualProductPackageVersion, NIPkgCompareOperatorType.kNIPkgGreaterThanCompareOperator, packageVersion));
            }

            return releaseWithPackageNameAndVersion;
        }

        /// <summary>
        /// All four arrays are parallel: entry i of each describes the same package. The task is
        /// returned as soon as the first await in BuildSuiteAsync yields.
        /// </summary>
        public void StartBuildSuite(out Task buildSuiteTask, string[] packageNames, string[] packageVersions, string[] packageArchitecture, string[] userVisiblePackageNames, string directoryPath, bool isOffline)
        {
            buildSuiteTask = BuildSuiteAsync(packageNames, packageVersions, packageArchitecture, userVisiblePackageNames, directoryPath, isOffline);
        }

        public void PollBuildSuite(ref Task buildSuiteTask, bool abort, out string statusText,
                                             out double statusPercent, out bool isCompleted, out bool isCancelled, out bool isFaulted)
        {
            statusText = ProgressText;
            statusPercent = ProgressPercent;

            isCompleted = false;
            isCancelled = false;
            isFaulted = false;

            try
            {
                if (buildSuiteTask != null)
                {
                    if (abort)
                    {
                        m_cancellationToken?.Cancel();
                    }

                    isCancelled = buildSuiteTask.IsCanceled;
                    isFaulted = buildSuiteTask.IsFaulted;
                    // A suite build that was skipped because the array lengths differ still counts
                    // as completed here, since that path returns normally.
                    isCompleted = buildSuiteTask.IsCompleted && !isFaulted && !isCancelled;
                }
            }
            catch (Exception e) when (LogException(e))
            {
            }
        }

        /// <summary>
        /// Searches the store for each package in turn, builds one product per package that was
        /// found, and exports all of them with a single deployment. If the array lengths differ, it
        /// returns at once without logging an error.
        /// </summary>
        private async Task BuildSuiteAsync(string[] packageNames, string[] packageVersions, string[] packageArchitecture, string[] userVisiblePackageNames, string directoryPath, bool isOffline)
        {
            if (packageNames.Length != packageVersions.Length ||
                packageNames.Length != packageArchitecture.Length ||
                packageNames.Length != userVisiblePackageNames.Length)
            {
                return;
            }

            var productsToInstall = new List<DeployableProduct>();
            int index = 0;
            // The token is read once, so the searches and the export observe the same
            // cancellation.
            CancellationToken cancellationToken = m_cancellationToken.Token;
            foreach (string packageName in packageNames)
            {
                string packageVersion = packageVersions[index];
                // Searches run one after another. A cancellation or error here leaves the method
                // before anything is exported, and the task becomes cancelled or faulted.
                var feedSearchResult = await GetFeedUriAndNameAsync(packageName, packageVersion, cancellationToken);
                string feedUri = feedSearchResult.Item1;
                // A non-empty user-visible name overrides the product name from the store, for
                // example "" keeps the store name.
                string productName = string.IsNullOrEmpty(userVisiblePackageNames[index]) ? feedSearchResult.Item2 : userVisiblePackageNames[index];

                // Packages without a feed or a name are skipped silently, so the suite may contain
                // fewer products than were requested.
                if (!string.IsNullOrEmpty(feedUri) && !string.IsNullOrEmpty(productName))
                {
                    var id = new PackageId(packageName, packageVersions[index], packageArchitecture[index]);

                    // Offline builds wrap the package as a self-contained product from its feed,
                    // and online builds as a partial product that records the feed URI and name.
                    // Both are preselected.
                    if (isOffline)
                    {
                        var source = new FeedPackageSource(id, feedUri);
                        var subProduct = new SelfContainedProduct(productName, string.Empty /* description */, packageVersions[index], source)
                        {
                            Preselect = true
                        };
                        productsToInstall.Add(subProduct);
                    }
                    else
                    {
                        var source = new PartialSource(id, feedUri, productName);
                        var subProduct = new PartialProduct(productName, string.Empty /* description */, packageVersions[index], source)
                        {
                            Preselect = true
                        };
                        productsToInstall.Add(subProduct);
                    }

                }
                index++;
            }
            // With no product found, nothing is exported and the task still completes
            // successfully.
            if (productsToInstall.Any())
            {
                using (var deploymentBuilder = new PackageDeployment(m_packageManager))
                {
                    deploymentBuilder.AddProducts(productsToInstall);
                    var progress = new Progress<ExportProgress>(obj =>
                    {
                        ProgressText = obj.Text;
                        ProgressPercent = obj.Percentage;
                    });
                    try
                    {
                        // The filter logs every exception first and then declines it, so it falls
                        // through to the clauses below. A package exception is ignored, an
                        // aggregate ignores all inner exceptions except cancellation, and any
                        // other exception type propagates and ends the task as faulted or
                        // cancelled.
                        await deploymentBuilder.Export(directoryPath, progress, cancellationToken);
                    }
                    catch (Exception e) when (LogException(e))
                    {
                        // ignored
                    }
                    catch (NIPkgException)
                    {
                        // ignored
                    }
                    catch (AggregateException ex)
                    {
                        foreach (Exception e in ex.Flatten().InnerExceptions)
                        {
                            if (e is OperationCanceledException)
                            {
                                throw e; // rethrow in order to ensure the task is marked as a cancellation
                            }

                            // Otherwise ignore
                        }
                    }
                }
            }
        }

        #endregion BuildSuite

        #region Output

        public void GetErrors(out string[] errors)
        {
            errors = m_errorsList.ToArray();
        }

        #endregion Output

        #region PrivateHelper

        /// <summary>
        /// Always returns false, so a catch clause using this as its filter never runs its body.
        /// The exception is recorded and left to propagate or reach the next clause.
        /// </summary>
        private bool LogException(Exception e)
        {
            if (e is NIPkgException pkgException)
            {
                // Package exceptions are described through the package manager in the current UI
                // culture; aggregates are flattened so that nested aggregates add one entry per
                // innermost exception.
                m_errorsList.Add(pkgException.GetErrorDescription(m_packageManager, CultureInfo.CurrentUICulture));
            }
            else if (e is AggregateException aggregateException)
            {
                foreach (Exception innerException in aggregateException.Flatten().InnerExceptions)
                {
                    if (innerException is NIPkgException innerPkgException)
                    {
                        m_errorsList.Add(innerPkgException.GetErrorDescription(m_packageManager, CultureInfo.CurrentUICulture));
                    }
                    else
                    {
                        m_errorsList.Add(innerException.Message);
                    }
                }
            }
            else
            {
                m_errorsList.Add(e.Message);
            }

            // We don't actually want to handle the exception - we just want to log it so we can return it to the caller.
            // But it's convenient to use an exception filter clause as it enables us to log and not handle in one place,
            // rather than in every catch.
            return false;
        }

        #endregion PrivateHelper
    }
}
#pragma warning restore 1591
