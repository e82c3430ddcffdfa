/*
 * Sends one request to the search cluster and keeps either the reply text or an error message. A
 * subclass names the handler and adds its own parameters. Run merges those with the parameters
 * added through AddParameter, sends them through WebService and parses the reply as XML to find a
 * cluster error. Run clears both results first, so the same object can be run again. GetResponse
 * throws until a run has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Aras.ES.Common.SAL
{
  /// <summary>
  /// One request to the search cluster: Run sends it through the web service, then IsError,
  /// GetErrorMessage and GetResponse tell the outcome.
  /// </summary>
  public abstract class ServiceRequest
  {
    private readonly List<KeyValuePair<string, string>> additionalParameters = new List<KeyValuePair<string, string>>();
    private string response;
    private string errorMessage;

    protected ServiceRequest(Uri url, string cryptoPassword)
    {
      Utils.ThrowIfNull(url, "url");
      Url = url;
      // A null password becomes an empty string, so Send always gets a string.
      CryptoPassword = cryptoPassword ?? string.Empty;
      // This is only the default service; callers can replace WebService before calling Run.
      WebService = new InProcessSearchService();
    }

    public Uri Url { get; private set; }

    public string CryptoPassword { get; private set; }

    public IWebService WebService { get; set; }

    /// <summary>
    /// The handler of the core that serves the request, e.g. "select".
    /// </summary>
    protected abstract string Handler { get; }

    protected abstract void AddParameters(IList<KeyValuePair<string, string>> parameters);

    public void AddParameter(string name, string value)
    {
      Utils.ThrowIfNull(name, "name");
      additionalParameters.Add(new KeyValuePair<string, string>(name, value));
    }

    public void Run()
    {
      response = null;
      errorMessage = null;
      var parameters = new List<KeyValuePair<string, string>>();
      AddParameters(parameters);
      // Parameters added by the caller replace the request's own of the same name.
      foreach (KeyValuePair<string, string> parameter in additionalParameters)
      {
        // Matching is ordinal and case-sensitive. For example, if the subclass adds rows=10 and
        // the caller adds rows=50, rows=10 is removed and rows=50 is appended. Two caller
        // parameters with the same name both stay, because the removal loop runs before AddRange.
        parameters.RemoveAll(x => string.Equals(x.Key, parameter.Key, StringComparison.Ordinal));
      }
      parameters.AddRange(additionalParameters);

      try
      {
        var handlerUrl = new Uri(Url.ToString().TrimEnd('/') + "/" + Handler);
        string result = WebService.Send(handlerUrl, CryptoPassword, parameters);
        var document = new XmlDocument();
        document.LoadXml(result);
        // When the reply carries an error list, its message becomes the error and response stays
        // null.
        XmlNode error = document.SelectSingleNode("/response/lst[@name='error']/str[@name='msg']");
        if (error != null)
        {
          errorMessage = error.InnerText;
          return;
        }
        response = result;
      }
      catch (Exception ex) when (ex is System.Net.Http.HttpRequestException || ex is XmlException || ex is InvalidOperationException || ex is UriFormatException)
      {
        // Only these exception types are caught. Any other exception reaches the caller, with both
        // results left null.
        errorMessage = ex.Message;
      }
    }

    public bool IsError()
    {
      return errorMessage != null;
    }

    public string GetErrorMessage()
    {
      return errorMessage ?? string.Empty;
    }

    public string GetResponse()
    {
      if (response == null)
      {
        // After a failed run, the exception carries the cluster's error message.
        throw new InvalidOperationException(IsError() ? errorMessage : "The request has not been run.");
      }
      return response;
    }
  }
}
