/*
 * Builds the team part of an item access report in two calls. BuildReportSection computes accesses
 * from the item's permission and team and keeps them in _teamAccesses. ApplySectionToReport then
 * copies that list onto the report's active permission section. The field holds only the last
 * item's result, so the two calls must be paired for each item.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.IOM;
using Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models;

namespace Aras.Server.Core
{
    internal class TeamAccessSectionBuilder : IItemAccessReportSectionBuilder
    {
        private readonly ICachePermissions _cachePermissions;
        private readonly ICacheIdentity _cacheIdentity;
        private readonly ICacheTeam _cacheTeam;

        private IEnumerable<Access> _teamAccesses;

        public TeamAccessSectionBuilder(ICachePermissions cachePermissions,
                                        ICacheIdentity cacheIdentity, 
                                        ICacheTeam cacheTeam)
        {
            _cachePermissions = cachePermissions;
            _cacheIdentity = cacheIdentity;
            _cacheTeam = cacheTeam;
        }
        
        public void BuildReportSection(Item item)
        {
            var teamId = item.getProperty("team_id");
            // A null team_id sets the section to null, which also clears any result left from a
            // previous item.
            if (teamId == null)
            {
                _teamAccesses = null;
                return;
            }
                       
            var accesses = new List<Access>();

            var permission = _cachePermissions.GetPermissionById(item.getProperty("permission_id"));
            var allPermissionAccesses = permission.Accesses.Values.SelectMany(a => a).ToArray();
            // The permission's access for the system Team identity, if there is one. It is granted
            // to members without a role and heads the final list.
            var teamAccess = allPermissionAccesses.FirstOrDefault(a => a.RelatedId == SysIdentities.Team);
            
            foreach (var teamIdentity in _cacheTeam.GetTeamIdentities(teamId))
            {
                var identity = _cacheIdentity.GetIdentityInfo(CriteriaType.Id, teamIdentity.RelatedId, false);

                if (string.IsNullOrEmpty(teamIdentity.TeamRole) && teamAccess != null)
                {
                    // add the team access to all team members without a team role
                    accesses.Add(new Access(teamAccess, new Identity(identity, "Identity"), null));
                }
                else
                {
                    // find the access that is related to the team role 
                    var identityPermission = allPermissionAccesses.FirstOrDefault(a => a.RelatedId == teamIdentity.TeamRole);
                    // Members whose role has no access entry in the permission are left out of the
                    // report.
                    if (identityPermission != null)
                    {
                        // current access found
                        var role = _cacheIdentity.GetIdentityInfo(CriteriaType.Id, teamIdentity.TeamRole, false);
                        accesses.Add(new Access(identityPermission,
                                                new Identity(identity, "Identity"),
                                                new Identity(role, "Identity")));
                    }
                }
            }
            
            // Null sorts before any string, so members without a role come first. Example: Ann
            // with no role and Bob with role R sort as Ann, Bob.
            accesses = accesses.OrderBy(a => a.Role?.Name)
                               .ThenBy(a => a.Identity?.Name)
                               .ToList();

            // The Team access row goes first, with no member and the Team identity as its role,
            // which turns the example above into Team, Ann, Bob.
            if (teamAccess != null)
            {                              
                var identityOwner = _cacheIdentity.GetIdentityInfo(CriteriaType.Id, SysIdentities.Team, false);
                var access = new Access(teamAccess, null, new Identity(identityOwner, "Identity"));
                accesses.Insert(0, access);
            }
           
            _teamAccesses = accesses;
        }

        /// <summary>
        /// Leaves the report unchanged when it has no active permission section.
        /// </summary>
        public void ApplySectionToReport(ItemAccessReport report)
        {
            if (report.ActivePermissionSection != null)
            {
                report.ActivePermissionSection!.TeamAccesses = _teamAccesses;
            } 
        }
    }
}
