/*
 * Holds one team identity row: its id, its role, the team id and the related id.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using System;

namespace Aras.Server.Core
{
  [Serializable]
  internal class TeamIdentityInfo : Aras.IOME.ICacheable
  {
    internal TeamIdentityInfo(string id, string teamRole, string sourceId, string relatedId)
    {
      Id = id;
      TeamRole = teamRole;
      SourceId = sourceId;
      RelatedId = relatedId;
    }

    internal string Id { get; }

    internal string TeamRole { get; }

    internal string RelatedId { get; }

    internal string SourceId { get; }

    public string[] GetGuidsItemDependsOn()
    {
      // Returns all four values, TeamRole included, in this order.
      return new[] { Id, TeamRole, SourceId, RelatedId };
    }
  }
}
