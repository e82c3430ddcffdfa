/*
 * Configuration section with an optional integer setting, feature_tree_update_period_days; when
 * the attribute is absent the declared default "7" is read back and converted to 7.
 */
using System.Configuration;

namespace Aras.Server.Configuration
{
    public class FeatureTreeConfigurationSection : System.Configuration.ConfigurationSection
    {
        [ConfigurationProperty("feature_tree_update_period_days", IsRequired = false, DefaultValue = "7")]
        public int UpdatePeriodDays
        {
            get { return Aras.VisualBasic.CompilerServices.Conversions.ToInteger(this["feature_tree_update_period_days"]); }
            set { this["feature_tree_update_period_days"] = value; }
        }
    }
}
