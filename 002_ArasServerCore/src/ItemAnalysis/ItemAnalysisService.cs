/*
 * Runs the configured analyzers over an AML item and blocks the item when they find a
 * vulnerability. AnalyzeItem builds an ItemModel from the XML and the item-type caches, fetches
 * the current suppressor, logs its errors and hands both to a new ItemAnalysisEngine. A vulnerable
 * result is logged in full and then thrown as ItemAnalysisException. The detailed text goes only
 * to root or admin identities, and everyone else gets a generic looked-up message. Engine failures
 * are wrapped as InnovatorServerException.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.ItemAnalysis;
using Aras.Server.ItemAnalysis.Suppressions;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Text;
using System.Xml;

namespace Aras.Server.Core.ItemAnalysis
{
    internal class ItemAnalysisService : IItemAnalysisService
    {
        private readonly IErrorLookup _errorLookup;
        private readonly ILogger<ItemAnalysisService> _logger;
        private readonly ISecurityPermissions _secPermissions;
        private readonly IAnalyzersProvider _analyzersProvider;
        private readonly ISuppressorProvider _suppressorProvider;
        private readonly ItemModelFactory _itemModelFactory;

        /// <summary>
        /// Takes the analyzer and suppressor providers directly so they can be replaced. The public
        /// constructor supplies the SQL analyzers and a cached suppressor provider.
        /// </summary>
        internal ItemAnalysisService(IErrorLookup errorLookup, ICacheItemType cacheItemType, ICacheProperties cacheProperties, ILoggerFactory loggerFactory, ISecurityPermissions secPermissions, IXProperties xProperties, IAnalyzersProvider analyzersProvider, ISuppressorProvider suppressorProvider)
        {
            this._errorLookup = errorLookup;
            this._logger = loggerFactory.CreateLogger<ItemAnalysisService>();
            this._secPermissions = secPermissions;
            this._analyzersProvider = analyzersProvider;
            this._suppressorProvider = suppressorProvider;

            this._itemModelFactory = new ItemModelFactory(cacheItemType, cacheProperties, xProperties);
        }

        public ItemAnalysisService(IErrorLookup errorLookup, ICacheItemType cacheItemType, ICacheProperties cacheProperties, ILoggerFactory loggerFactory, ISecurityPermissions secPermissions, IXProperties xProperties, IServerEnvironment serverEnvironment)
            : this(errorLookup, cacheItemType, cacheProperties, loggerFactory, secPermissions, xProperties, new SqlInItemAnalyzersProvider(), new CachedSuppressorProvider(serverEnvironment))
        {
        }

        public void AnalyzeItem(XmlElement item) => AnalyzeItem(item, this._analyzersProvider);

        private void AnalyzeItem(XmlElement item, IAnalyzersProvider analyzers)
        {
            // Both message paths need the error lookup, so a missing one is refused before any
            // analysis is done.
            if (this._errorLookup == null)
            {
                throw new InvalidOperationException();
            }

            try
            {
                ItemModel model = this._itemModelFactory.CreateItemModel(item);
                // Fetched on every call, so each analysis uses whatever suppressor the provider
                // returns at that moment.
                ItemSqlViolationSuppressor suppressor = this._suppressorProvider.GetSuppressor();

                // Suppressor errors are only logged and do not stop the analysis.
                foreach (string error in suppressor.Errors)
                {
                    this._logger.LogInformation("ItemAnalysisSuppressions: {Error}", error);
                }

                ItemAnalysisResult analysisResult = new ItemAnalysisEngine(analyzers, suppressor).AnalyzeItem(model);

                if (analysisResult.HasVulnerability)
                {
                    string errorMessageForAdmin = this.ComposeErrorMessageForAdministrator(analysisResult);
                    // The full details always go to the log, whatever identity the caller has.
                    this._logger.LogWarning("ItemAnalysis: {ErrorMessage}", errorMessageForAdmin);
                    throw new ItemAnalysisException(this._secPermissions.UserHasRootOrAdminIdentity()
                        ? errorMessageForAdmin
                        : this.ComposeMessageForRegularUser());
                }

            }
            catch (ItemAnalysisEngineException analysisEngineException)
            {
                // Only ItemAnalysisEngineException is wrapped here, and other exception types
                // leave AnalyzeItem unchanged.
                throw new InnovatorServerException("An error has occurred during analyze Item.", analysisEngineException);
            }
        }

        private string ComposeMessageForRegularUser() => this._errorLookup.Lookup(@"Aras.Server.Core.ItemAnalysisException.RegularUser");

        /// <summary>
        /// Builds a looked-up header, then a "Details:" line, then one line per violation. Example
        /// line: Incorrect value: "&lt;location&gt;". Incorrect value explanation: Refer property
        /// is not Item property.
        /// </summary>
        private string ComposeErrorMessageForAdministrator(ItemAnalysisResult analysisResult)
        {
            StringBuilder innovatorMessageHeadBuilder = new StringBuilder();

            innovatorMessageHeadBuilder.AppendWindowsLine(this._errorLookup.Lookup("Aras.Server.Core.ItemAnalysisException.AdministratorUser"));
            innovatorMessageHeadBuilder.AppendWindowsLine("Details:");

            foreach (Violation violation in analysisResult.Violations)
            {
                innovatorMessageHeadBuilder.AppendWindowsLine(
                    string.Format(
                        CultureInfo.InvariantCulture, 
                        "Incorrect value: \"{0}\". Incorrect value explanation: {1}", 
                        violation.Location.ToString(), 
                        violation.Message));
            }

            return innovatorMessageHeadBuilder.ToString();
        }
    }
}
