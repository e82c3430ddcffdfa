/*
 * Data contracts for aggregation data, a feed list and a set of file selectors, serialized under
 * lowercase names such as feedlist and file_selector_id. MarkupHolder, with no contract
 * attributes, holds markup identifiers, a file node and a reference.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Xml;

namespace Aras.Server.SSVC
{
    [DataContract]
    public class AggregationData
    {

        /// <summary>
        /// Both collections start empty, so a fresh instance serializes empty lists.
        /// DataContractSerializer does not run constructors, so a deserialized instance whose
        /// payload lacks feedlist or fileselectors still holds null there.
        /// </summary>
        public AggregationData()
        {
            FeedList = new Collection<FeedListItem>();
            FileSelectors = new Collection<FileselectorItem>();
        }

        [DataMember(Name = "feedlist")]
        public Collection<FeedListItem> FeedList { get; set; }

        [DataMember(Name = "fileselectors")]
        public Collection<FileselectorItem> FileSelectors { get; set; }

        /// <summary>
        /// A public field left out of serialization, so it is lost on a serialization round trip.
        /// </summary>
        [IgnoreDataMember]
        public XmlNode ItemNode;

    }

    [DataContract]
    public class FeedListItem
    {
        [DataMember(Name = "type")]
        public string FeedType { get; set; }
        [DataMember(Name = "id")]
        public string FeedId { get; set; }
    }

    [DataContract]
    public class FileselectorItem
    {
        [DataMember(Name = "file_selector_id")]
        public string FileSelectorId { get; set; }
        [DataMember(Name = "file_selector_type")]
        public string FileSelectorType { get; set; }
    }

    public class MarkupHolder
    {
        public string MarkupHolderId { get; set; }
        public string MarkupHolderConfigId { get; set; }
        public string MarkupHolderKeyedName { get; set; }
        public string MarkupHolderItemTypeName { get; set; }
        public string MarkupHolderVersion { get; set; }

        public XmlNode FileNode;
        public string Reference;
    }
}
