/*
 * Sends work to an agent service over WCF: each InvokeAgent call resolves the endpoint address,
 * builds an HTTP or HTTPS binding from the URI scheme, and creates an InternalAgentClient. It then
 * hands the client to a caller's action and disposes it afterwards. The address and the call
 * timeout come from the server XML config under /Innovator/AgentService, and each config read
 * without an explicit XmlDocument first calls license validation. Startup and Notify are thin
 * wrappers over InvokeAgent-style calls, and AuthKey supplies the Basic-auth user name for every
 * client.
 */
#region

using System;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using Aras.Server.Agent.Proxy;
using Task = Aras.Server.Agent.Proxy.Task;
using Aras.Server.Core;

#endregion

namespace AgentService
{
  internal class AgentServiceHelper
  {
    /// <summary>
    /// Set as the Basic-auth user name on every client InvokeAgent creates; no password is set in
    /// this class.
    /// </summary>
    internal string AuthKey;
    internal const string CallTimeoutKey = "Timeout";
    internal const int CallTimeout = 20;

    private readonly IInnovatorServerConfig _serverConfig;
    private readonly IFrameworkLicense _frameworkLicense;

    internal AgentServiceHelper(
      IInnovatorServerConfig serverConfig,
      IFrameworkLicense frameworkLicense)
    {
      _serverConfig = serverConfig;
      _frameworkLicense = frameworkLicense;
    }

    internal void CallAgentService(IInternalAgent agent, Task task, object data)
    {
      // A null payload is sent as a null body; otherwise the object is serialized with a
      // DataContractSerializer built for its runtime type, not the declared type, and passed as
      // Start's argument.
      var messageBody = data == null
        ? null
        : Aras.Server.Agent.SerializationUtils.Serialize(
          new System.Runtime.Serialization.DataContractSerializer(data.GetType()),
          data);

      agent.Start(task, messageBody);
    }
    public void InvokeAgent(Action<IInternalAgent> action)
    {
      // A null address and a zero timeout make the overload below read InnovatorToServiceAddress
      // from config and apply the configured Polling timeout.
      InvokeAgent(action, null, 0);
    }

    /// <summary>
    /// "http" sends Basic credentials with TransportCredentialOnly, which means no transport
    /// encryption, while "https" uses transport security; any other scheme, such as "net.tcp",
    /// throws ProtocolException.
    /// </summary>
    private static HttpBindingBase CreateBinding(string protocol)
    {
      switch (protocol)
      {
        case "http":
          return new BasicHttpBinding
          {
            Security =
            {
              Mode = BasicHttpSecurityMode.TransportCredentialOnly,
              Transport =
              {
                ClientCredentialType = HttpClientCredentialType.Basic
              }
            }
          };

        case "https":
          return new BasicHttpsBinding
          {
            Security =
            {
              Mode = BasicHttpsSecurityMode.Transport,
              Transport =
              {
                ClientCredentialType = HttpClientCredentialType.Basic
              }
            }
          };
      }

      throw new ProtocolException($"Agent Service. {protocol} protocol not supported.");
    }

    private Binding CreateBinding(int timeoutSeconds, string protocol)
    {
      var binding = CreateBinding(protocol);

      // Caps a received message at 1,000,000 bytes.
      binding.MaxReceivedMessageSize = 1000000; //1mb
      // The argument only acts as a switch: any non-negative value is overwritten by the parsed
      // Polling/@Timeout setting, while a negative value, a missing node or non-numeric text
      // leaves the WCF default timeouts. For example, "90" becomes TimeSpan(0, 1, 30), and all
      // four timeouts are set to it.
      if (timeoutSeconds >= 0 && int.TryParse(GetAgentServiceConfigParameter(CallTimeoutKey), out timeoutSeconds))
      {
        var timeout = new TimeSpan(0, timeoutSeconds / 60, timeoutSeconds % 60);
        binding.OpenTimeout = binding.CloseTimeout = binding.SendTimeout = binding.ReceiveTimeout = timeout;
      }

      return binding;
    }

    public void InvokeAgent(
      Action<IInternalAgent> action,
      string agentServiceEndpointAddress,
      int timeoutSeconds)
    {
      if (string.IsNullOrWhiteSpace(agentServiceEndpointAddress))
      {
        // An empty or whitespace-only address falls back to the InnovatorToServiceAddress
        // attribute at the AgentService root.
        agentServiceEndpointAddress = GetAgentServiceAddress(true);
      }

      if (string.IsNullOrWhiteSpace(agentServiceEndpointAddress))
      {
        // When no address is configured, the call returns silently without running the action, so
        // Notify does nothing in that case.
        return;
      }

      // A relative or malformed address throws UriFormatException before any client is built.
      if (!Uri.TryCreate(agentServiceEndpointAddress, UriKind.Absolute, out var agentServiceUri))
      {
        throw new UriFormatException($"Agent Service. Invalid url {agentServiceEndpointAddress}.");
      }

      // The binding is chosen by the URI scheme, and the using block disposes the client as soon
      // as the action returns.
      using (var agentClient = new InternalAgentClient(
        CreateBinding(timeoutSeconds, agentServiceUri.Scheme),
        new EndpointAddress(agentServiceEndpointAddress)))
      {
        agentClient.ClientCredentials.UserName.UserName = AuthKey;
        action(agentClient);
      }
    }

    // Could be InnovatorToServiceAddress and ServiceToInnovatorAddress
    private string GetAgentServiceAddress(bool toService) =>
      GetAgentServiceConfigParameter(null, toService ? "InnovatorToServiceAddress" : "ServiceToInnovatorAddress", string.Empty);

    internal string GetAgentServiceConfigParameter(string paramName) =>
      GetAgentServiceConfigParameter(null, paramName, "Polling");

    public string GetAgentServiceConfigParameter(XmlDocument config, string paramName, string subNodeName)
    {
      if (config == null)
      {
        _frameworkLicense.Validate();
      }

      return (config ?? _serverConfig.GetXmlConfig())
        .SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "/Innovator/AgentService/{0}{1}@{2}",
          subNodeName,
          string.IsNullOrWhiteSpace(subNodeName) ? string.Empty : "/",
          paramName)
        )
        ?.InnerText;
    }

    /// <summary>
    /// Indicates whether the agent's processors should start from a server at this address: not
    /// from the notification server, which would hang waiting for them.
    /// </summary>
    internal static bool CanStartProcessors(Uri serverUrl) =>
      serverUrl.AbsoluteUri.IndexOf("notificationserver", StringComparison.OrdinalIgnoreCase) < 0;

    /// <summary>
    /// Asks the agent to start Conversion and then Replication, both with no payload; the boolean
    /// results of Start are ignored.
    /// </summary>
    internal void Startup(IInternalAgent agent)
    {
      CallAgentService(agent, Task.Conversion, null);

      CallAgentService(agent, Task.Replication, null);
    }

    public void Notify(MessageBase message)
    {
      InvokeAgent(agent => agent.NotificationAsync(message));
    }
  }
}
