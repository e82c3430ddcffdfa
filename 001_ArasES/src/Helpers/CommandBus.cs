/*
 * Turns a collection of items into one AML batch with an "add" ES_Command per item and applies it
 * in a single request, returning the server's result. Only the whitelisted properties that are set
 * on each source item are copied.
 */
using System.Globalization;
using System.Security;
using Aras.ES.Common;
using Aras.IOM;

namespace Aras.ES.Helpers
{
  using Utils = Aras.ES.Common.Utils;
  public static class CommandBus
  {
    /// <summary>
    /// Only these properties are copied, and they are written in this order.
    /// </summary>
    private static readonly string[] CommandProperties = new string[]
    {
      "command", "command_order", "parameters", "producer", "consumer", "status"
    };

    public static Item PushCommands(Innovator innovator, Item commandItems)
    {
      Utils.ThrowIfNull(innovator, "innovator");
      Utils.ThrowIfNull(commandItems, "commandItems");

      var aml = string.Empty;

      int commandCount = commandItems.getItemCount();
      for (int i = 0; i < commandCount; ++i)
      {
        var item = commandItems.getItemByIndex(i);
        aml += "<Item type=\"ES_Command\" action=\"add\">";

        foreach (var propertyName in CommandProperties)
        {
          var value = item.getProperty(propertyName);
          // An unset property is left out entirely, not written as an empty element.
          if (value != null)
          {
            // Names and values are escaped so characters such as < and & keep the AML well formed.
            aml += string.Format(CultureInfo.InvariantCulture,
                                 "<{0}>{1}</{0}>",
                                 SecurityElement.Escape(propertyName),
                                 SecurityElement.Escape(value));
          }
        }

        aml += "</Item>";
      }

      // With zero input items this sends "<AML></AML>".
      aml = string.Format(CultureInfo.InvariantCulture, "<AML>{0}</AML>", aml);
      return innovator.applyAML(aml);
    }
  }
}
