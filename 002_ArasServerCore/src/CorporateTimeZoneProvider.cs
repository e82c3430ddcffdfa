/*
 * Reads the CorporateTimeZone variable and returns it only when the time zone converter recognises
 * it; otherwise the UNDEFINED_TIMEZONE_NAME marker comes back, which the overload taking a default
 * replaces with the caller's value.
 */
using Aras.I18NUtils;
using Aras.Server.Core.Abstractions.Internal;
using System;

namespace Aras.Server.Core
{
  internal class CorporateTimeZoneProvider : ICorporateTimeZoneProvider
  {
    private const string TimeZoneUndefined = "UNDEFINED_TIMEZONE_NAME";

    private readonly IInnovatorVariables _innovatorVariables;

    public CorporateTimeZoneProvider(IInnovatorVariables innovatorVariables)
    {
      _innovatorVariables = innovatorVariables;
    }

    public string GetCorporateTimeZone(string defaultValue)
    {
      var corporateTimeZone = GetCorporateTimeZone();
      // The match against the marker is ordinal, and any missing or unrecognised zone has already
      // been turned into the marker by the parameterless overload.
      if (string.Equals(corporateTimeZone, TimeZoneUndefined, StringComparison.Ordinal))
      {
        corporateTimeZone = defaultValue;
      }
      return corporateTimeZone;
    }

    public string GetCorporateTimeZone()
    {
      // innovator_varibles contains CorporateTimeZone wether system setting was set
      var corporateTimeZone = _innovatorVariables.GetVariableValue("CorporateTimeZone", TimeZoneUndefined);
      if (!string.Equals(corporateTimeZone, TimeZoneUndefined, StringComparison.Ordinal) &&
         Aras.I18NUtils.DateTimeConverter.HasTimeZone(corporateTimeZone))
      {
        return corporateTimeZone;
      }
      return TimeZoneUndefined;
    }
  }
}
