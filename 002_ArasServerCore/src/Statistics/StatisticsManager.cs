/*
 * Serves the stored statistics payload and keeps it fresh. A request takes a static flag shared by
 * all instances, so only one request handles statistics at a time. It reads the single stored
 * entry, marks a Collected entry as Sent and returns its payload, and reports every other state as
 * an item-not-found fault. If the entry is missing or older than the update check interval, it
 * starts a collection through an exclusive invoker keyed by LockKey; that collection runs the root
 * collector, serializes and encrypts the payload and stores it as Collected, or stores
 * CollectionFailed on error. Errors become SOAP faults in the returned document and are not
 * thrown.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.IO;
using System.Threading;
using System.Xml;

namespace Aras.Server.Core.Statistics
{
    /// <summary>
    /// Manager for requesting statistics.
    /// </summary>
    internal class StatisticsManager : IStatisticsManager
    {
        /// <summary>
        /// The parameter to indicate in which context the statistics methods are executed.
        /// </summary>
        private static int _inProcessing;

        /// <summary>
        /// The lock key that used to prevent concurrency during statistics collecting in other statistics managers.
        /// </summary>
        private const string LockKey = "74fac255-c3b3-440b-abd9-2bf3923477a0";

        /// <summary>
        /// Used to create the long-lived _statisticsStorage and as the target that the command
        /// invokers run their commands against.
        /// </summary>
        private readonly IDatabase _database;

        /// <summary>
        /// The statistic collectors factory.
        /// </summary>
        private readonly IStatisticCollectorsFactory _statisticCollectorsFactory;

        /// <summary>
        /// The factory that is used to create an instance of <see cref="IStatisticsStorage"/>.
        /// </summary>
        private readonly IStatisticsStorageFactory _statisticsStorageFactory;

        /// <summary>
        /// The storage that is used to work with <see cref="StatisticsEntry"/> instance.
        /// </summary>
        private readonly IStatisticsStorage _statisticsStorage;

        /// <summary>
        /// The DB command invoker factory.
        /// </summary>
        private readonly IDbCommandInvokerFactory _dbCommandInvokerFactory;

        /// <summary>
        /// The payload serializer.
        /// </summary>
        private readonly IStatisticPayloadSerializer _statisticPayloadSerializer;

        /// <summary>
        /// The payload encryptor.
        /// </summary>
        private readonly IPayloadEncryptor _payloadEncryptor;

        /// <summary>
        /// The updates check settings provider.
        /// </summary>
        private readonly IUpdateCheckSettingsProvider _updateCheckSettingsProvider;

        /// <summary>
        /// The database information provider.
        /// </summary>
        private readonly IDatabaseInfoProvider _databaseInfoProvider;

        /// <summary>
        /// The server information provider.
        /// </summary>
        private readonly IServerInfoProvider _serverInfoProvider;

        /// <summary>
        /// The system clock.
        /// </summary>
        private readonly ISystemClock _systemClock;

        /// <summary>
        /// Initializes a new instance of <see cref="StatisticsManager"/>.
        /// </summary>
        /// <param name="database">The database.</param>
        /// <param name="statisticCollectorsFactory">The statistic collectors factory.</param>
        /// <param name="statisticsStorageFactory">The factory that is used to create an instance of <see cref="IStatisticsStorage"/>.</param>
        /// <param name="dbCommandInvokerFactory">The DB command invoker factory..</param>
        /// <param name="statisticPayloadSerializer">The payload serializer.</param>
        /// <param name="payloadEncryptor">The payload encryptor.</param>
        /// <param name="updateCheckSettingsProvider">The updates check settings provider.</param>
        /// <param name="databaseInfoProvider">The database information provider.</param>
        /// <param name="serverInfoProvider">The server information provider.</param>
        /// <param name="systemClock">The system clock.</param>
        public StatisticsManager(
            IDatabase database,
            IStatisticCollectorsFactory statisticCollectorsFactory,
            IStatisticsStorageFactory statisticsStorageFactory,
            IDbCommandInvokerFactory dbCommandInvokerFactory,
            IStatisticPayloadSerializer statisticPayloadSerializer,
            IPayloadEncryptor payloadEncryptor,
            IUpdateCheckSettingsProvider updateCheckSettingsProvider,
            IDatabaseInfoProvider databaseInfoProvider,
            IServerInfoProvider serverInfoProvider,
            ISystemClock systemClock)
        {
            this._database = database;
            this._statisticCollectorsFactory = statisticCollectorsFactory;
            this._statisticsStorageFactory = statisticsStorageFactory;
            // This storage is bound to database.InnDatabase and serves only the first read in a
            // request; the commands below build fresh storages over the database they are handed.
            this._statisticsStorage = statisticsStorageFactory.CreateStatisticsStorage(database.InnDatabase);
            this._dbCommandInvokerFactory = dbCommandInvokerFactory;
            this._statisticPayloadSerializer = statisticPayloadSerializer;
            this._payloadEncryptor = payloadEncryptor;
            this._updateCheckSettingsProvider = updateCheckSettingsProvider;
            this._databaseInfoProvider = databaseInfoProvider;
            this._serverInfoProvider = serverInfoProvider;
            this._systemClock = systemClock;
        }

        /// <inheritdoc/>
        public XmlDocument GetOrCollectStatistics()
        {
            var response = new XmlDocument();

            try
            {
                // Atomically sets the flag from 0 to 1; a result of 1 means another request holds
                // it, so this one fails with StatisticsHandlingInProgress. The throw comes before
                // the inner try, so the other request's flag is not cleared here.
                if (Interlocked.CompareExchange(ref _inProcessing, 1, 0) == 1)
                {
                    ThrowItemNotFoundException(StatisticsManagerFaultStrings.StatisticsHandlingInProgress);
                }

                try
                {
                    // Stays null only when the payload may be returned; any value set below is
                    // raised as an item-not-found fault with that string.
                    string statisticsStatus = null;

                    var statistics = this._statisticsStorage.GetStatistics();

                    if (statistics != null)
                    {
                        // Handing out a Collected entry marks it Sent. The state change succeeds
                        // for only one caller, so a request that finds the state already changed
                        // reports StatisticsSendingInProgress. The local entry keeps its Collected
                        // state, so the Sent check below does not fire for the caller that made
                        // the change.
                        if (statistics.State == StatisticsState.Collected)
                        {
                            // GetAwaiter().GetResult() blocks until the command finishes, so
                            // statisticsStatus is set before it is read below.
                            this._dbCommandInvokerFactory
                                .CreateDbCommandInvoker()
                                .ExecuteAsync(
                                    this._database,
                                    new RelayCommand(innovatorDatabase =>
                                    {
                                        if (!TryChangeStateToSent(innovatorDatabase))
                                        {
                                            statisticsStatus = StatisticsManagerFaultStrings.StatisticsSendingInProgress;
                                        }
                                    }))
                                .GetAwaiter()
                                .GetResult();
                        }

                        if (statistics.State == StatisticsState.Sent)
                        {
                            statisticsStatus = StatisticsManagerFaultStrings.StatisticsSent;
                        }

                        // A failed collection has no payload to return, so it is reported the same
                        // way as a missing entry.
                        if (statistics.State == StatisticsState.CollectionFailed)
                        {
                            statisticsStatus = StatisticsManagerFaultStrings.StatisticsNotFound;
                        }
                    }
                    else
                    {
                        statisticsStatus = StatisticsManagerFaultStrings.StatisticsNotFound;
                    }

                    // Checked even when a fault follows, so a missing, failed or sent entry still
                    // triggers a new collection once it is old enough; a null entry counts as
                    // expired. The returned task is not awaited here.
                    if (IsStatisticExpired(statistics?.CollectedOn))
                    {
                        this._dbCommandInvokerFactory
                            .CreateExclusiveDbCommandInvoker(LockKey)
                            .ExecuteAsync(
                                this._database,
                                new RelayCommand(this.CollectAndSaveStatistics));
                    }

                    if (statisticsStatus != null)
                    {
                        ThrowItemNotFoundException(statisticsStatus);
                    }

                    // Reached only with a non-null entry, because a null entry sets a status
                    // above. The stored payload is wrapped in a Result element and an envelope,
                    // then loaded with DTD processing prohibited.
                    using (var stringReader = new StringReader(
                        ExtensionMethods.WrapInEnvelope($"<Result>{statistics.Payload}</Result>")))
                    using (var xmlReader = new XmlTextReader(stringReader) { DtdProcessing = DtdProcessing.Prohibit })
                    {
                        response.Load(xmlReader);
                    }
                }
                finally
                {
                    // Cleared in finally, so a fault or an exception in this block still frees the
                    // flag for the next request.
                    Interlocked.Exchange(ref _inProcessing, 0);
                }
            }
            catch (InnovatorServerException ex)
            {
                // The item-not-found faults raised above, and any other InnovatorServerException,
                // become a SOAP fault in the response.
                ex.ToSoapFault(response);
            }
            catch (Exception ex)
            {
                // Any other exception is reported as a general server fault carrying the
                // UnknownError string.
                Soap.SetErrorMessage(
                    response,
                    FaultCodes.Aras_GeneralServerFault,
                    StatisticsManagerFaultStrings.UnknownError,
                    null,
                    ex);
            }

            return response;
        }

        /// <summary>
        /// Uses a storage bound to the command's database; true only when the row changed from
        /// another state to Sent.
        /// </summary>
        private bool TryChangeStateToSent(IInnovatorDatabase innovatorDatabase) =>
            this._statisticsStorageFactory
                .CreateStatisticsStorage(innovatorDatabase)
                .TryChangeStatisticsState(StatisticsState.Sent);

        /// <summary>
        /// Runs through the exclusive invoker. It re-reads the entry and checks expiry again, so
        /// when several requests queue for the lock, later ones normally find a fresh entry and
        /// return at that check.
        /// </summary>
        private void CollectAndSaveStatistics(IInnovatorDatabase innovatorDatabase)
        {
            var statisticsStorage = this._statisticsStorageFactory.CreateStatisticsStorage(innovatorDatabase);
            var currentStatisticsEntry = statisticsStorage.GetStatistics();

            try
            {
                var collectedOn = currentStatisticsEntry?.CollectedOn;

                if (!IsStatisticExpired(collectedOn))
                {
                    return;
                }

                var rootCollector = this._statisticCollectorsFactory.CreateRootStatisticCollector(innovatorDatabase);

                // Collection covers the span since the stored CollectedOn; with no entry it starts
                // one interval back, for example 168 hours before now when the interval is 168.
                var statisticsContext = new StatisticsContext
                {
                    LastCollectedOn = collectedOn
                                      ?? this._systemClock.UtcNow.DateTime - TimeSpan.FromHours(GetUpdateCheckInterval())
                };

                var statisticElement = rootCollector.Collect(statisticsContext);

                // The time is read after collecting, so it marks the end of collection and becomes
                // both the stored CollectedOn and a CollectedOn attribute on the root element.
                var collectedOnUtc = this._systemClock.UtcNow.DateTime;

                statisticElement.ExtraProperties.Add(new StatisticProperty("CollectedOn", collectedOnUtc));

                var serverInfo = this._serverInfoProvider.GetServerInfo();
                var databaseInfo = this._databaseInfoProvider.GetDatabaseInfo();

                var payload = new StatisticPayload(serverInfo, databaseInfo, statisticElement);

                // Serialization comes before encryption, so the stored payload is the encrypted
                // form of the Payload XML.
                string serializedPayload = this._statisticPayloadSerializer.Serialize(payload);
                string encryptedPayload = this._payloadEncryptor.Encrypt(serializedPayload);

                var newStatisticsEntry = new StatisticsEntry(collectedOnUtc, StatisticsState.Collected, encryptedPayload);

                SaveStatisticsEntry(statisticsStorage, currentStatisticsEntry, newStatisticsEntry);
            }
            catch
            {
                // Any failure stores a CollectionFailed entry with the current time and no
                // payload, then rethrows; because CollectedOn is now, the next collection waits a
                // full interval instead of retrying on every request.
                var newStatisticsEntry = new StatisticsEntry(this._systemClock.UtcNow.DateTime, StatisticsState.CollectionFailed, null);

                SaveStatisticsEntry(statisticsStorage, currentStatisticsEntry, newStatisticsEntry);

                throw;
            }
        }

        private static void SaveStatisticsEntry(
            IStatisticsStorage statisticsStorage,
            StatisticsEntry currentStatisticsEntry,
            StatisticsEntry newStatisticsEntry)
        {
            // The storage keeps one row under a fixed id, so the first save inserts it and later
            // saves update it, decided by whether a row was read at the start.
            if (currentStatisticsEntry == null)
            {
                statisticsStorage.CreateStatistics(newStatisticsEntry);
            }
            else
            {
                statisticsStorage.UpdateStatistics(newStatisticsEntry);
            }
        }

        /// <summary>
        /// Null means no entry and counts as expired. Otherwise the elapsed hours must strictly
        /// exceed the interval: with an interval of 24, an entry 30 hours old is expired and one
        /// exactly 24 hours old is not.
        /// </summary>
        private bool IsStatisticExpired(DateTime? lastCollectionDate)
        {
            if (lastCollectionDate == null)
            {
                return true;
            }

            int interval = GetUpdateCheckInterval();

            return (this._systemClock.UtcNow - lastCollectionDate.Value).TotalHours > interval;
        }

        /// <summary>
        /// Reports a statistics state as an item-not-found fault for type Statistics with no id,
        /// using the status string as its fault string.
        /// </summary>
        private static void ThrowItemNotFoundException(string faultString)
        {
            const string type = "Statistics";

            throw new ItemNotFoundException(
                faultString,
                new FailedItemDetails(type, CriteriaType.Id, null),
                null);
        }

        private int GetUpdateCheckInterval()
        {
            // The setting is fetched each time it is needed rather than cached here.
            return this._updateCheckSettingsProvider.GetUpdateCheckSettings().Interval;
        }
    }
}
