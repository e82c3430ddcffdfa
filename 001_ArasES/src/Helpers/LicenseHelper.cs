/*
 * Reports whether the enterprise search feature license can be consumed, and caches the outcome
 * per user id in a static dictionary shared by all instances. Each instance only supplies the
 * Innovator connection used to consume the license.
 */
using System.Collections.Generic;
using Aras.ES.Common;
using Aras.IOM;
using Aras.Server.Core;

namespace Aras.ES.Helpers
{
  using Utils = Aras.ES.Common.Utils;
  internal class LicenseHelper : ILicenseHelper
  {
    private const string FEATURE_NAME = "Aras.EnterpriseSearch";

    private static Dictionary<string, bool> userLicenseActivations = new Dictionary<string, bool>();

    private Innovator innovator;

    public LicenseHelper(Innovator innovator)
    {
      Utils.ThrowIfNull(innovator, "innovator");

      this.innovator = innovator;
    }

    public bool IsFeatureActivated(string userId, bool sync = true)
    {
      Utils.ThrowIfNull(userId, "userId");

      var isFeatureActivated = false;

      // With sync true, the default, the license is consumed again on every call, and the cache is
      // read only when sync is false and the user already has an entry.
      if (!userLicenseActivations.ContainsKey(userId) || sync)
      {
        try
        {
          innovator.ConsumeLicense(FEATURE_NAME);
          isFeatureActivated = true;
        }
        catch
        {
          // Any exception from ConsumeLicense counts as not activated, and that false result is
          // cached too.
          isFeatureActivated = false;
        }

        userLicenseActivations[userId] = isFeatureActivated;
      }
      else
      {
        isFeatureActivated = userLicenseActivations[userId];
      }
      return isFeatureActivated;
    }
  }
}
