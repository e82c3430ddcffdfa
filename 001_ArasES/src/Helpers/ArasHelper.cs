/*
 * Static helpers that each build and apply an IOM "get" item against the Innovator server. They
 * read a Variable to form the cluster and queue URIs, read the first ES_Agent for its crypto
 * password or to see whether one can be fetched, and look up the current user's ES_UserMapping
 * index. They also build an empty typed item from AML and resolve message keys through the server
 * connection's error lookup. Most readers return an empty string when the query comes back as an
 * error.
 */
using System;
using System.Globalization;
using Aras.ES.Common;
using Aras.IOM;
using Aras.Server.Core;

namespace Aras.ES.Helpers
{
  using Utils = Aras.ES.Common.Utils;
  internal static class ArasHelper
  {
    public static Uri GetClusterUrl(Innovator inn)
    {
      Utils.ThrowIfNull(inn, "inn");

      // The message for a missing URL is itself resolved by key through GetMessage.
      var url = getVariableValue(inn, "ES_AIClusterUrl");

      // Empty covers both a failed Variable query and a variable with neither a value nor a
      // default.
      if (string.IsNullOrEmpty(url))
      {
        throw new InvalidOperationException(GetMessage(inn, "ES_ClusterUrlNotSpecified"));
      }

      return new Uri(url);
    }

    public static Uri GetQueueUrl(Innovator inn)
    {
      Utils.ThrowIfNull(inn, "inn");

      return new Uri(GetClusterUrl(inn) + "_QUEUE");
    }

    public static string GetCryptoPassword(Innovator inn)
    {
      Utils.ThrowIfNull(inn, "inn");

      var password = string.Empty;

      var agentItem = inn.newItem("ES_Agent", "get");
      agentItem.setAttribute("select", "crypto_pwd");
      agentItem.setAttribute("maxRecords", "1");
      agentItem = agentItem.apply();

      // A missing ES_Agent or a failed request leaves the password empty.
      if (!agentItem.isError())
      {
        password = agentItem.getProperty("crypto_pwd", string.Empty);
      }
      return password;
    }

    public static bool IsESInstalled(Innovator inn)
    {
      Utils.ThrowIfNull(inn, "inn");

      var agentItem = inn.newItem("ES_Agent", "get");
      agentItem.setAttribute("select", "id");
      agentItem.setAttribute("maxRecords", "1");
      agentItem = agentItem.apply();
      // Any error, including a query that returns no ES_Agent rows, yields false.
      return !agentItem.isError();
    }

    private static string getVariableValue(Innovator inn, string variableName)
    {
      Utils.ThrowIfNull(inn, "inn");
      Utils.ThrowIfNull(variableName, "variableName");

      var url = string.Empty;

      var varItem = inn.newItem("Variable", "get");
      varItem.setAttribute("select", "value, default_value");
      varItem.setProperty("name", variableName);
      varItem = varItem.apply();

      if (!varItem.isError())
      {
        // "value" wins, and "default_value" is used only when "value" is absent.
        url = varItem.getProperty("value", varItem.getProperty("default_value", string.Empty));
      }
      return url;
    }

    public static string GetUserIndex(Innovator innovator)
    {
      Utils.ThrowIfNull(innovator, "innovator");

      var result = string.Empty;

      var aliasItem = innovator.newItem("ES_UserMapping", "get");
      aliasItem.setAttribute("select", "user_index, user_id");
      // The mapping is filtered to the id of the user of the current session.
      aliasItem.setProperty("user_id", innovator.getUserID());
      aliasItem = aliasItem.apply();

      if (!aliasItem.isError())
      {
        result = aliasItem.getProperty("user_index", string.Empty);
      }
      return result;
    }

    public static Item NewItem(Innovator innovator, string type)
    {
      Utils.ThrowIfNull(innovator, "innovator");
      Utils.ThrowIfNull(type, "type");

      var item = innovator.newItem();
      item.loadAML(string.Format(CultureInfo.InvariantCulture, "<Item type=\"{0}\"></Item>", type));

      return item;
    }

    public static string GetMessage(Innovator inn, string key)
    {
      Utils.ThrowIfNull(inn, "inn");
      Utils.ThrowIfNull(key, "key");

      var connection = inn.getConnection() as IOMConnection;
      return connection.CCO.ErrorLookup.Lookup(key);
    }
  }
}
