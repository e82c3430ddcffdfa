/*
 * Declares CSS string helpers for per-property styles and a CSS check.
 */
namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// interface for Css module.
    /// </summary>
    internal interface ICss
    {
        /// <summary>
        /// css is passed by ref and a string is also returned, so an implementation can change the
        /// caller's variable.
        /// </summary>
        string RemovePropertyStyle(ref string css, string propName, string styleName);
        string SetPropertyStyleInternal(string css, string propName, string styleName, string styleValue);
        bool TestCss(string css);
    }
}
