using System;
using System.Collections.Generic;
using System.Globalization;
using Aras.ES.Common.BAL;

namespace Aras.ES.Common.SAL
{
  /// <summary>
  /// Asks the cluster to index the next page of its root or children queue, or for the indexing
  /// status.
  /// </summary>
  public class InternalReindexServiceRequest : ServiceRequest
  {
    public InternalReindexServiceRequest(Uri url, string cryptoPassword)
      : base(url, cryptoPassword)
    {
      PageSize = 1;
    }

    public InternalReindexAction Action { get; set; }

    public int PageSize { get; set; }

    protected override string Handler
    {
      get { return "reindex"; }
    }

    protected override void AddParameters(IList<KeyValuePair<string, string>> parameters)
    {
      parameters.Add(new KeyValuePair<string, string>("action", Action.ToString()));
      parameters.Add(new KeyValuePair<string, string>("page_size", PageSize.ToString(CultureInfo.InvariantCulture)));
    }
  }
}
