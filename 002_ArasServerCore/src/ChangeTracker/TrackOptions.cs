/*
 * Reads change-tracking options from an optional ChangeTracker child of the given XML node: a
 * change reason, a block flag and a list of changed property names.
 */
using System;
using System.Linq;
using System.Xml.XPath;

namespace Aras.Server.Core.ChangeTracker
{
    public class TrackOptions
    {
        private const string qaChangeTrackerElementName = "ChangeTracker";
        private const string qaChangeFilterElementName = "ChangeFilter";
        
		public TrackOptions(XPathNavigator xpath)
		{
			// A null navigator or a missing ChangeTracker element leaves BlockTrackChanges and
			// ChangeReason null and ChangedProperties empty.
			var changeTracker = xpath != null ? xpath.SelectSingleNode(qaChangeTrackerElementName) : null;
			if (changeTracker != null)
			{
				BlockTrackChanges = changeTracker.GetAttribute("blockTrackChanges", "");
				ChangeReason = changeTracker.GetAttribute("changeReason", "");

                var changeFilter = changeTracker.SelectSingleNode(qaChangeFilterElementName);
                if(changeFilter != null)
                {
                    var changedProperties = changeFilter.GetAttribute("CHANGED_PROPERTIES", "");
                    // For CHANGED_PROPERTIES="name, state " this gives [name, state]; a blank or
                    // absent attribute gives an empty array.
                    ChangedProperties = !string.IsNullOrWhiteSpace(changedProperties)
                        ? changedProperties.Split(",").Select(x => x.Trim()).ToArray()
                        : Array.Empty<string>();
                }
			}
		}
		public string BlockTrackChanges { get; }
		public bool IsBlockTrackChangesNode
		{
			// This is true whenever a ChangeTracker element was present, because GetAttribute
			// returns an empty string for a missing attribute.
			get { return BlockTrackChanges != null; }
		}
        public string[] ChangedProperties { get; } = Array.Empty<string>();

        public string ChangeReason { get; }
    }
}
