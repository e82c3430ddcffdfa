using Microsoft.Graph;

namespace Aras.Server.Core.Abstractions.Internal
{
  /// <summary>
  /// Supplies the Microsoft Graph client to callers.
  /// </summary>
  internal interface IMicrosoftGraphServiceClientProvider
  {
    /// <summary>
    /// Gets the service client.
    /// </summary>
    GraphServiceClient GetClient();
  }
}
