/*
 * Holds an identity with the user IDs and zones it covers, and Reduce folds a list of single-zone
 * identity records into per-user records. Reduce fills each record's UserIds from identityUsers
 * and groups users by zone. World wipes out whole zones, and zone entries are dropped for users
 * who already appear with a null zone.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.EnterpriseSearch
{
    internal class UserRecord
    {
        private string identityId;
        private readonly List<string> userIds;
        private readonly List<string> zones;

        public string IdentityId
        {
            get => this.identityId;
            set => this.identityId = value;
        }
        public List<string> UserIds => this.userIds;
        public List<string> Zones => this.zones;

        public UserRecord(string identityId)
        {
            this.identityId = identityId;
            this.userIds = new List<string>();
            this.zones = new List<string>();
        }

        public UserRecord(string identityId, string zone) : this(identityId)
        {
            this.zones.Add(zone);
        }

        /// <summary>
        /// Every input record must have exactly one zone, or Single throws, and an IdentityId
        /// present in identityUsers, or the lookup throws. The input records are changed, since
        /// their UserIds are filled in. Example: (I1, Z1) with u1 and u2, (I2, null) with u2, and
        /// (World, Z2) give World with zone Z2, u2 with no zone, and u1 with zone Z1.
        /// </summary>
        public static IEnumerable<UserRecord> Reduce(IEnumerable<UserRecord> list,
            Dictionary<string, List<string>> identityUsers)
        {
            if (!list.Any())
            {
                return list;
            }

            Dictionary<string, List<string>> singleZoneUsers = new Dictionary<string, List<string>>();
            List<string> nullZoneUsers = new List<string>();
            List<string> zonesWithWorld = new List<string>();
            
            foreach (var user in list)
            {
                string zone = user.zones.Single();

                List<string> users;
                if (zone == null)
                {
                    users = nullZoneUsers;
                }
                else if (!singleZoneUsers.TryGetValue(zone, out users))
                {
                    singleZoneUsers[zone] = users = new List<string>();
                }
                
                user.userIds.AddRange(identityUsers[user.IdentityId]);
                if (user.IdentityId == SysIdentities.World)
                {
                    zonesWithWorld.Add(zone);
                    // Clears what the zone has collected so far. The zone is also removed as a
                    // whole below, so users added to it later are dropped too.
                    users.Clear();
                }
                else
                {
                    users.AddRange(user.userIds);
                }
            }

            nullZoneUsers = nullZoneUsers.Distinct().ToList();
            zonesWithWorld = zonesWithWorld.Distinct().ToList();
            foreach (var key in singleZoneUsers.Keys.ToList())
            {
                singleZoneUsers[key] = singleZoneUsers[key].Distinct().ToList();
            }

            // World with a null zone makes every other record redundant, so only a zoneless World
            // record is returned.
            if (zonesWithWorld.Contains(null))
            {
                return new List<UserRecord> { new UserRecord(SysIdentities.World) };
            }

            foreach (var zoneWithWorld in zonesWithWorld)
            {
                singleZoneUsers.Remove(zoneWithWorld);
            }

            foreach (var keyValuePair in singleZoneUsers)
            {
                // A user already listed with no zone needs no zone-specific record.
                keyValuePair.Value.RemoveAll(u => nullZoneUsers.Contains(u));
            }

            List<UserRecord> result = new List<UserRecord>();

            if (zonesWithWorld.Count > 0)
            {
                UserRecord userRecord = new UserRecord(SysIdentities.World);
                userRecord.zones.AddRange(zonesWithWorld);

                result.Add(userRecord);
            }

            foreach (var user in nullZoneUsers)
            {
                UserRecord userRecord = new UserRecord(null);
                userRecord.userIds.Add(user);

                result.Add(userRecord);
            }

            Dictionary<string, List<string>> singleUsersMultiplyZones = new Dictionary<string, List<string>>();
            foreach (var forZone in singleZoneUsers)
            {
                foreach (var user in forZone.Value)
                {
                    if (!singleUsersMultiplyZones.TryGetValue(user, out var zones))
                    {
                        singleUsersMultiplyZones[user] = zones = new List<string>();
                    }
                    
                    zones.Add(forZone.Key);
                }
            }

            foreach (var user in singleUsersMultiplyZones.Keys)
            {
                UserRecord userRecord = new UserRecord(null);
                userRecord.userIds.Add(user);
                userRecord.zones.AddRange(singleUsersMultiplyZones[user]);

                result.Add(userRecord);
            }
            
            // World has no user IDs, so its null key sorts it first.
            return result.OrderBy(r => r.UserIds.FirstOrDefault());
        }
    }
}
