using System;
using System.Collections.Generic;

namespace Aras.ES.Common.SAL
{
  /// <summary>
  /// Asks the cluster which file processors (text extractors by file type) it has.
  /// </summary>
  public class GetFileProcessorsServiceRequest : ServiceRequest
  {
    public GetFileProcessorsServiceRequest(Uri url, string cryptoPassword)
      : base(url, cryptoPassword)
    {
    }

    protected override string Handler
    {
      get { return "fileprocessors"; }
    }

    protected override void AddParameters(IList<KeyValuePair<string, string>> parameters)
    {
    }
  }
}
