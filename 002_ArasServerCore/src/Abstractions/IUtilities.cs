/*
 * Declares utility members for files, logging, URL transformation and server variables, most of
 * them obsolete with a replacement named in the message. Four members carry Obsolete with true and
 * fail to compile when called: GetLogsFolderPath, transform_url, TransformUrl and
 * IsPropertyNameValid. Only TransformVaultServerURL and GetVarValue are not obsolete.
 */
using System;
using System.Collections.Specialized;
using System.Xml;

namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Files, logs and variables of the server; most members are obsolete (CallContext.Utilities).
    /// </summary>
    public interface IUtilities
    {
        [Obsolete("Obsolete since 11.0 SP10. Use CallContext.ServerEnvironment.GetTempFolderPath() instead.", true)]
        string GetLogsFolderPath();

        [Obsolete("Obsolete since 14.0. Use CallContext.Logger instead.", false)]
        void WriteDebug(string debugFile, string text);

        [Obsolete("Obsolete since 11.0 SP9. Use CallContext.FileSystem.SaveBinaryData(string, byte[])", false)]
        void SaveBinaryData(string fileName, byte[] byteArray);

        /// <summary>
        /// The replacement named in the message keeps the same string, string, bool parameter
        /// shape, so calls move over without reordering arguments.
        /// </summary>
        [Obsolete("Obsolete since 11.0 SP9. Use CallContext.FileSystem.SaveTextData(string, string, bool)", false)]
        void SaveTextData(string fileName, string text2Save, bool append2File);

        [Obsolete("Obsolete since 11.0 SP9. Use CallContext.FileSystem.CreateFolder(string)", false)]
        void CreateFolder(string path);

        [Obsolete("Obsolete since 11.0 SP9. Use CallContext.FileSystem.MapFileName(string)", false)]
        string mapfilename(string fileName);

        [Obsolete("Obsolete since 14.0. Use CallContext.Logger instead.", false)]
        void log(string fileName, string msg);

        [Obsolete("Obsolete since 11.0 SP9. Use CCO.FileSystem.FileExists(string)", false)]
        bool FileExists(string filePath);

        [Obsolete("Obsolete since 11.0 SP9. Use CCO.FileSystem.FolderExists(string)", false)]
        bool FolderExists(string folderPath);

        [Obsolete("Obsolete since 14.0. Use CallContext.Logger instead.", false)]
        void LogMessage(XmlDocument inDom, XmlDocument outDom);

        /// <summary>
        /// This member is not obsolete and follows the request/response document pair pattern
        /// rather than taking plain strings.
        /// </summary>
        void TransformVaultServerURL(XmlDocument inDom, XmlDocument outDom);

        [Obsolete("Obsolete starting from 9.3 SP5. Use TransformUrl instead.", true)]
        string transform_url(string inputUrl, NameValueCollection table, bool forServer);

        /// <summary>
        /// It has the same signature as transform_url just above, and both fail to compile. Callers
        /// must move to the TransformUrl on ServerEnvironment that the message points to.
        /// </summary>
        [Obsolete("Obsolete since 11.0 SP11. Use CallContext.ServerEnvironment.TransformUrl(string, NameValueCollection, string) instead.", true)]
        string TransformUrl(string inputUrl, NameValueCollection table, bool forServer);

        /// <summary>
        /// Returns the value of the variable, or defaultValue when it has none.
        /// </summary>
        string GetVarValue(string name, string defaultValue);

        /// <summary>
        /// propertyName is passed by ref, so an implementation could rewrite the caller's string,
        /// but no call compiles.
        /// </summary>
        [Obsolete("Obsolete since 11 or earlier. Throw exception or call SetErrorMessage instead.", true)]
        bool IsPropertyNameValid(ref string propertyName);

        /// <summary>
        /// All four strings are passed by ref, so the CSS and the names may come back changed in
        /// the caller's variables.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        string SetPropertyStyle(ref string css, ref string propName, ref string styleName, ref string styleVal);
    }
}
