/*
 * Turns an AML implementation query string into a QueryDefinition. The text is loaded into a new
 * IOM Item, which is then handed to a QueryDefinitionParser built from the supplied properties
 * provider.
 */
using Aras.IOM;
using Aras.QueryBuilder;
using Aras.QueryBuilder.DataModel;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory
{
  internal class ImplementationQueryParser : IImplementationQueryParser
  {
    private readonly Innovator _innovator;
    private readonly QueryDefinitionParser _queryDefinitionParser;

    public ImplementationQueryParser(Innovator innovator, IPropertiesProvider propertiesProvider)
    {
      _innovator = innovator;
      _queryDefinitionParser = new QueryDefinitionParser(propertiesProvider);
    }

    public QueryDefinition Parse(string implementationQuery)
    {
      // Null or empty input skips loading and returns null, so callers must handle a missing
      // definition.
      QueryDefinition qd = null;
      if (!string.IsNullOrEmpty(implementationQuery))
      {
        Aras.IOM.Item itmQuery = _innovator.newItem();
        itmQuery.loadAML(implementationQuery);

        qd = _queryDefinitionParser.Parse(itmQuery);
      }
      return qd;
    }
  }
}
