namespace Aras.Server.Core.GetItem
{
    using System;
    using System.Collections.Generic;
    using Aras.Server.Core;

    /// <summary>
    /// Plan for batched query execution.
    /// </summary>
    internal class BatchedQueryPlan
    {
        /// <summary>
        /// Total number of batches in the plan.
        /// </summary>
        public int BatchCount => checked(1 + this.XPropertyBatches.Count);
        /// <summary>
        /// List of standard properties.
        /// </summary>
        public List<SelectedColumnInfo> StandardProperties { get; set; } = new List<SelectedColumnInfo>();
        /// <summary>
        /// List of batch of xProperties.
        /// </summary>
        public List<List<SelectedColumnInfo>> XPropertyBatches { get; set; } = new List<List<SelectedColumnInfo>>();
    }
}
