/*
 * Extends the shared command-parameter inputs with update state: the response document,
 * relationship details, and the new permission and previous team, owner and manager ids. It also
 * carries the changed properties, collected SQL column clauses and a delegate that can supply
 * values for special properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    internal class UpdateGetDbCommandParameterArgs : BaseGetDbCommandParameterArgs
    {
        internal XmlDocument ResponseDom { get; set; }
        internal bool IsRelationshipId { get; set; }
        internal UpdatableRelationshipInfo UpdatableRelationshipInfo { get; set; }
        internal string NewPermissionId { get; set; }
        internal string OldTeamId { get; set; }
        internal Dictionary<string, string> PropsChanged { get; set; }
        internal string OldOwnedById { get; set; }
        internal string OldManagedById { get; set; }
        internal bool IsRelationshipAndBehaviorFloat { get; set; }
        internal ArrayList ColumnsSQLClauses { get; set; }

        internal Func<string, bool, UpdateGetDbCommandParameterArgs, Abstractions.Internal.ObjectModel.Generic.Property<string>> OverrideValueForSpecialProperties;
    }
}
