/*
 * Turns a JSON object string into nested plain .NET values: objects become string-keyed
 * dictionaries, arrays become lists, and any other token becomes the raw value of its JValue. Date
 * parsing is switched off, so date-like text stays a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aras.TDF.Base
{
  public static class ComplexObjectJsonDeserializer
  {
    public static Dictionary<string, object> Deserialize(string json)
    {
      var obj =  JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings
      {
        DateParseHandling = Newtonsoft.Json.DateParseHandling.None
      });
      return ToObject(obj) as Dictionary<string, object>;
    }

    private static object ToObject(JToken token)
    {
      switch(token.Type)
      {
        case JTokenType.Object:
          return token.Children<JProperty>()
              .ToDictionary(prop => prop.Name, prop => ToObject(prop.Value));

        case JTokenType.Array:
          return token.Select(ToObject).ToList();

        default:
          return ((JValue)token).Value;
      }
    }
  }
}
