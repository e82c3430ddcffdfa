/*
 * Writes the next value of a sequence into the response, identified by the request item's id
 * attribute or its name element. A name is resolved to an id with a parameterized query on the
 * sequence table. Having neither id nor name, an unknown name, or an empty next value each put a
 * general server fault into the response and stop early.
 */
using System;
using System.Xml;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class Sequence : ISequence
  {
    private readonly IDatabase _database;
    private readonly IErrorLookup _errorLookup;
    public Sequence(IDatabase database, IErrorLookup errorLookup)
    {
      _database = database;
      _errorLookup = errorLookup;
    }
    public void GetNextSequence(XmlDocument itemDom, XmlDocument responseDom)
    {
      InnovatorDatabase database = _database.InnDatabase;
      XmlElement node = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
      string sequenceId = node.GetAttribute("id");
      string sequenceName = BaseXml.GetNodeElement(node, "name");
      // Only the case where both are empty is rejected. When both are given, the id wins and the
      // name is never looked up.
      if (String.IsNullOrEmpty(sequenceId) && String.IsNullOrEmpty(sequenceName))
      {
        string msg = _errorLookup.Lookup("GetNextSequence_NoNameNoID");
        Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, msg);
        return;
      }
      if (String.IsNullOrEmpty(sequenceId))
      {
        // The name is passed as the @name parameter rather than placed into the SQL text.
        string command = "SELECT [ID] FROM " + _database.InnDatabase.GetTableName("Sequence") + " WHERE [NAME]=@name";
        InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
        parameters.Add("@name", InnovatorDataType.string_, sequenceName);
        IInnovatorDataSet ds = database.ExecuteSelectCommand(command, parameters);
        if (ds.Eof)
        {
          string msg = _errorLookup.Lookup("GetNextSequence_SequenceNotFound", sequenceName);
          Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, msg);
          return;
        }
        // If several rows share the name, only the current first row's id is used.
        sequenceId = ds.GetValue<string>("id");
      }
      string result = database.GetNextSequenceValue("id", sequenceId);
      // An empty value is reported as a corrupted sequence rather than being returned.
      if (String.IsNullOrEmpty(result))
      {
        string msg = _errorLookup.Lookup("GetNextSequence_SequenceCorrupted");
        Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, msg);
        return;
      }
      // The value becomes the inner XML of the node that Soap.MakeBordersImplementation returns
      // for the response.
      XmlHelper.SetInnerXml(Soap.MakeBordersImplementation(responseDom), result);
    }
  }
}
