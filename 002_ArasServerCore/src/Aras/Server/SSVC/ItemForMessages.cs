/*
 * Immutable holder pairing an item's type name, config id and generation with its aggregation
 * data, all set once at construction.
 */
namespace Aras.Server.SSVC
{
  internal class ItemForMessages
  {
    internal ItemForMessages(string typeName, string configId, string generation, AggregationData aggregationData)
    {
      TypeName = typeName;
      ConfigId = configId;
      Generation = generation;
      AggregationData = aggregationData;
    }

    internal AggregationData AggregationData { get; }

    internal string TypeName { get; }

    internal string ConfigId { get; }

    internal string Generation { get; }
  }
}
