namespace Aras.Server.Core
{
    internal static class IInnovatorContextExtensions
    {
        /// <summary>
        /// Attempts to retrieve the <see cref="ISessionI18nContext"/> from the context items.  
        /// </summary>
        /// <returns>The <see cref="ISessionI18nContext"/> associated with the context or null if there isn't one.</returns>
        internal static ISessionI18nContext GetI18nSessionContext(this IInnovatorContext context)
        {
            // Null-conditional access yields null when context or Items is null; the cast throws
            // if another type sits under the key.
            return (ISessionI18nContext)context?.Items?["I18nSessionContext$key"];
        }
    }
}
