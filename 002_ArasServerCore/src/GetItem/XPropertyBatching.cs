namespace Aras.Server.Core.GetItem
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Aras.Server.Core;
    using Aras.Server.Core.Abstractions.Internal;
    /// <summary>
    /// Splits very wide selects into one standard query plus xProperty batches, because each
    /// xProperty costs six columns.
    /// </summary>
    internal class XPropertyBatching
    {
        internal const int SAFE_COLUMN_THRESHOLD = 4000;
        internal const int MAX_XPROPERTIES_PER_BATCH = 600;
        internal const int COLUMNS_PER_XPROPERTY = 6;


        /// <summary>
        /// Determines if batching is required for query generation.
        /// </summary>
        public static bool RequiresBatching(List<SelectedColumnInfo> allColumnsInfo)
        {
            // Calculate column count
            int standardColumnsCount = allColumnsInfo.Count(c => !c.Prop.IsExtended);
            // Example: 100 standard plus 700 extended gives 100 + 4200 = 4300 columns, which is
            // over 4000, so batching is needed.
            int xPropertyColumnCount = allColumnsInfo.Count(c => c.Prop.IsExtended) * COLUMNS_PER_XPROPERTY;
            int totalColumns = checked(standardColumnsCount + xPropertyColumnCount);

            // Check if exceeds safe threshold
            return totalColumns > SAFE_COLUMN_THRESHOLD;
        }

        /// <summary>
        /// Splits columns into batches (standard properties in one batch, xProperties by storage table).
        /// </summary>
        public static BatchedQueryPlan SplitIntoBatches(List<SelectedColumnInfo> allColumnsInfo)
        {
            // Standard columns stay together, while xProperties are grouped by storage table into
            // groups of at most 100 before packing.
            var plan = new BatchedQueryPlan();

            foreach (var column in allColumnsInfo)
            {
                if (column.Prop.IsExtended)
                {
                    // Find or create xProperty batch for this storage table
                    var xPropertyBatch = plan.XPropertyBatches
                        .Where(batch => batch[0].Prop.StorageTable == column.Prop.StorageTable)
                        .FirstOrDefault(batch => batch.Count < 100); // there is a logic for adding XProperties at the end of this method, so we allow 100 properties per batch here to avoid creating too many small batches in the middle of processing

                if (xPropertyBatch == null)
                {
                    xPropertyBatch = new List<SelectedColumnInfo>();
                    plan.XPropertyBatches.Add(xPropertyBatch);
                }

                xPropertyBatch.Add(column);
            }
                else
                {
                    // Standard property - add to standard batch
                    plan.StandardProperties.Add(column);
                }
            }

            // Groups are then packed into batches of at most 600 xProperties; the order of columns
            // across batches is not kept.
            plan.XPropertyBatches = OptimizeXPropertiesDistributionWithinBatches(plan.XPropertyBatches);

            return plan;
        }

        /// <summary>
        /// Groups are sorted largest first; full groups of 100 are appended in order, and smaller
        /// groups are packed from both ends until one no longer fits. Example: groups of 100, 100,
        /// 50, 30 and 20 all fit in one batch of 300.
        /// </summary>
        private static List<List<SelectedColumnInfo>> OptimizeXPropertiesDistributionWithinBatches(List<List<SelectedColumnInfo>> xPropertyBatches)
        {
            var optimizedBatches = new List<List<SelectedColumnInfo>>(xPropertyBatches.Count);

            xPropertyBatches.Sort((a, b) => b.Count.CompareTo(a.Count)); //sorting by XProperties count to optimize packing within batches

            int left = 0;
            int right = xPropertyBatches.Count - 1;
            var currentBatch = new List<SelectedColumnInfo>();
            while (left <= right)
            {
                List<SelectedColumnInfo> xPropertyBatch = xPropertyBatches[left];

                if (xPropertyBatch.Count >= 100)
                {
                    if (currentBatch.Count + xPropertyBatch.Count <= MAX_XPROPERTIES_PER_BATCH)
                    {
                        currentBatch.AddRange(xPropertyBatch);
                    }
                    else
                    {
                        // A full group that does not fit closes the current batch and starts the
                        // next one on its own, so that list is the group's own instance.
                        optimizedBatches.Add(currentBatch);
                        currentBatch = xPropertyBatch;
                    }
                    left++;
                    continue;
                }

                while (left <= right && currentBatch.Count + xPropertyBatches[left].Count <= MAX_XPROPERTIES_PER_BATCH)
                {
                    currentBatch.AddRange(xPropertyBatches[left]);
                    left++;
                }

                while (left <= right && currentBatch.Count + xPropertyBatches[right].Count <= MAX_XPROPERTIES_PER_BATCH)
                {
                    currentBatch.AddRange(xPropertyBatches[right]);
                    right--;
                }

                // May add an empty batch when the current one is already full at the moment a
                // small group arrives.
                optimizedBatches.Add(currentBatch);
                currentBatch = new List<SelectedColumnInfo>();
            }

            if (currentBatch.Count > 0)
            {
                optimizedBatches.Add(currentBatch);
            }

            return optimizedBatches;
        }


        /// <summary>
        /// Extracts list of item IDs from batched query results.
        /// </summary>
        /// <param name="resultSet">Result set from any batch (recommended: first batch).</param>
        /// <returns>List of item IDs in correct order.</returns>
        public static List<string> ExtractItemIds(IInnovatorDataSet resultSet)
        {
            // The cursor is rewound both before and after reading, so callers get the result set
            // back at its first row.
            var idList = new List<string>();
            resultSet.MoveFirst();
            while (!resultSet.Eof)
            {
                idList.Add(resultSet.GetValue<string>("id"));
                resultSet.MoveNext();
            }
            resultSet.MoveFirst();
            return idList;
        }

        /// <summary>
        /// Merges results from multiple batches into a single result set.
        /// </summary>
        /// <param name="baseResults">Result set from standard properties batch (required).</param>
        /// <param name="xPropertyResults">Result sets from xProperty batches (can be null or empty for single batch).</param>
        /// <remarks>
        /// For merging to work correctly:
        /// - All batches must return the same items (same WHERE conditions)
        /// </remarks>
        public static void MergeResults(IInnovatorDataSet baseResults, List<IInnovatorDataSet> xPropertyResults)
        {
            if (baseResults is null)
            {
                throw new ArgumentNullException(nameof(baseResults));
            }

            if (xPropertyResults is null || xPropertyResults.Count == 0)
            {
                // No xProperties, results are already complete
                return;
            }

            // Each merge joins on "id", so every batch must select the id column and return the
            // same rows.
            for(int i = 0; i < xPropertyResults.Count; i = checked(i+1))
            {
                IInnovatorDataSet patchX = xPropertyResults[i];
                baseResults.Merge(patchX, "id");
            }

            // Merging moves the cursor, so it is rewound for the readers that follow.
            baseResults.MoveFirst();
        }
    }
}
