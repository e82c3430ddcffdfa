using System;
using System.Collections.Specialized;
using System.Xml;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using IPropertyValidator = Aras.Server.Core.Abstractions.Internal.IPropertyValidator;
using IServerEnvironment = Aras.Server.Core.Abstractions.Internal.IServerEnvironment;
using IUtilities = Aras.Server.Core.Abstractions.IUtilities;

namespace Aras.Server.Core {
	/// <contentlist>
	///   <content address="CallContext.Utilities" name="Utilities Property" />
	///   <content address="M:Aras.Server.Core.Utilities.GetLogsFolderPath" name="GetLogsFolderPath Method" />
	///   <content address="M:Aras.Server.Core.Utilities.WriteDebug(System.String,System.String)" name="WriteDebug Method" />
	///   <content address="M:Aras.Server.Core.Utilities.SaveBinaryData(System.String,System.Byte[])" name="SaveBinaryData Method" />
	///   <content address="M:Aras.Server.Core.Utilities.SaveTextData(System.String,System.String,System.Boolean)" name="SaveTextData Method" />
	///   <content address="M:Aras.Server.Core.Utilities.CreateFolder(System.String)" name="CreateFolder Method" />
	///   <content address="M:Aras.Server.Core.Utilities.mapfilename(System.String)" name="mapfilename Method" />
	///   <content address="M:Aras.Server.Core.Utilities.log(System.String,System.String)" name="log Method" />
	///   <content address="M:Aras.Server.Core.Utilities.FileExists(System.String)" name="FileExists Method" />
	///   <content address="M:Aras.Server.Core.Utilities.FolderExists(System.String)" name="FolderExists Method" />
	///   <content address="M:Aras.Server.Core.Utilities.LogMessage(System.Xml.XmlDocument,System.Xml.XmlDocument)" name="LogMessage Method" />
	///   <content address="M:Aras.Server.Core.Utilities.TransformVaultServerURL(System.Xml.XmlDocument,System.Xml.XmlDocument)" name="TransformVaultServerURL Method" />
	///   <content address="M:Aras.Server.Core.Utilities.transform_url(System.String,System.Collections.Specialized.NameValueCollection,System.Boolean)" name="transform_url Method" />
	///   <content address="M:Aras.Server.Core.Utilities.TransformUrl(System.String,System.Collections.Specialized.NameValueCollection,System.Boolean)" name="TransformUrl Method" />
	///   <content address="M:Aras.Server.Core.Utilities.GetVarValue(System.String,System.String)" name="GetVarValue Method" />
	///   <content address="M:Aras.Server.Core.Utilities.IsIdValid(System.String,System.Boolean)" name="IsIdValid Method" />
	///   <content address="M:Aras.Server.Core.Utilities.IsPropertyNameValid(System.String@)" name="IsPropertyNameValid Method" />
	///   <content address="M:Aras.Server.Core.Utilities.SetPropertyStyle(System.String@,System.String@,System.String@,System.String@)" name="SetPropertyStyle Method" />
	/// </contentlist>
	public class Utilities : CCProxy, IUtilities {
		/// <summary>
		/// The helper modules below are only stored here; every public member passes straight
		/// through to one of them.
		/// </summary>
		private readonly ICss _cssModule;
		private readonly IFileSystem _fileSystem;
		private readonly IInnovatorVariables _innovatorVariables;
		private readonly ICoreMessageWriter _messageWriter;
		private readonly IPropertyValidator _propertyValidator;
		private readonly IServerEnvironment _serverEnvironment;
		private readonly IVaultServer _vaultServer;

		/// <summary>
		/// Internal so that the call context builds the instance with its modules, and callers
		/// reach it through CallContext.Utilities.
		/// </summary>
		internal Utilities(ICss cssModule, IFileSystem fileSystem, IInnovatorVariables innovatorVariables, ICoreMessageWriter messageWriter,
			IPropertyValidator propertyValidator, IServerEnvironment serverEnvironment, IVaultServer vaultServer) {
			_cssModule = cssModule;
			_fileSystem = fileSystem;
			_innovatorVariables = innovatorVariables;
			_messageWriter = messageWriter;
			_propertyValidator = propertyValidator;
			_serverEnvironment = serverEnvironment;
			_vaultServer = vaultServer;
		}

		/// <summary>
		///   Returns the full path of the temporary folder for Innovator logs.
		/// </summary>
		/// <returns>The full logs folder path.</returns>
		[Obsolete("Obsolete since 11.0 SP10. Use CallContext.ServerEnvironment.GetTempFolderPath() instead.", true)]
		public string GetLogsFolderPath() {
			// Marked obsolete with error set to true, so code that calls this no longer compiles;
			// the body is kept only for callers bound at run time.
			return _serverEnvironment.GetTempFolderPath();
		}

		/// <summary>
		/// Write debug information in a text file. The debugFile is the short name of the file: ReturnBlockerLog
		/// </summary>
		/// <param name="debugFile">File name.</param>
		/// <param name="text">File text.</param>
		[Obsolete("Obsolete since 14.0. Use CallContext.Logger instead.", false)]
		public void WriteDebug(string debugFile, string text) {
			// The debug file name goes to the message writer unchanged, so naming and placement of
			// the file are decided there.
			_messageWriter.WriteDebug(debugFile, text);
		}

		/// <summary>
		///   Saves the binary data.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="byteArray">The byte array.</param>
		[Obsolete("Obsolete since 11.0 SP9. Use CallContext.FileSystem.SaveBinaryData(string, byte[])", false)]
		public void SaveBinaryData(string fileName, byte[] byteArray) {
			// Forwards to the file system module; the file name goes in as given, with no mapping
			// applied here.
			_fileSystem.SaveBinaryData(fileName, byteArray);
		}

		/// <summary>
		///   Saves the text data.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="text2Save">The text2 save.</param>
		/// <param name="append2File">if set to <c>true</c> [append2 file].</param>
		[Obsolete("Obsolete since 11.0 SP9. Use CallContext.FileSystem.SaveTextData(string, string, bool)", false)]
		public void SaveTextData(string fileName, string text2Save, bool append2File) {
			// When append2File is false the call is passed on with that flag, so whether an
			// existing file is replaced is up to the file system module.
			_fileSystem.SaveTextData(fileName, text2Save, append2File);
		}

		/// <summary>
		///   Creates the folder.
		/// </summary>
		/// <param name="path">The folder path.</param>
		[Obsolete("Obsolete since 11.0 SP9. Use CallContext.FileSystem.CreateFolder(string)", false)]
		public void CreateFolder(string path) {
			// Pure delegation; an already existing folder or a bad path is handled, or thrown, by
			// the file system module.
			_fileSystem.CreateFolder(path);
		}

		/// <summary>
		/// Maps file name. If now upload directory is set up then return filename without any changes.
		/// </summary>
		[Obsolete("Obsolete since 11.0 SP9. Use CallContext.FileSystem.MapFileName(string)", false)]
		public string mapfilename(string fileName) {
			// Uses the server environment and not the file system module that the obsolete message
			// points to, so the two routes may not map a name the same way.
			return _serverEnvironment.ServerMapFileName(fileName);
		}

		/// <summary>
		/// Legacy method for logger
		/// </summary>
		/// <param name="fileName">File name.</param>
		/// <param name="msg">Message.</param>
		[Obsolete("Obsolete since 14.0. Use CallContext.Logger instead.", false)]
		public void log(string fileName, string msg) {
			// Old entry point for logging; the file name and message go to the message writer
			// without change.
			_messageWriter.Log(fileName, msg);
		}

		[Obsolete("Obsolete since 11.0 SP9. Use CCO.FileSystem.FileExists(string)", false)]
		public bool FileExists(string filePath) {
			// Returns whatever the file system module reports; no path mapping is done first.
			return _fileSystem.FileExists(filePath);
		}

		[Obsolete("Obsolete since 11.0 SP9. Use CCO.FileSystem.FolderExists(string)", false)]
		public bool FolderExists(string folderPath) {
			// Same as FileExists, for folders.
			return _fileSystem.FolderExists(folderPath);
		}

		/// <summary>
		///   Logs a message based on server message logging settings
		/// </summary>
		/// <param name="inDom">The XmlDocument containing incoming soap message</param>
		/// <param name="outDom">The XmlDocument containing server soap response</param>
		[Obsolete("Obsolete since 14.0. Use CallContext.Logger instead.", false)]
		public void LogMessage(XmlDocument inDom, XmlDocument outDom) {
			// Both documents are passed on as they are; whether anything is written depends on the
			// server message logging settings.
			_messageWriter.LogMessage(inDom, outDom);
		}

		/// <summary>
		/// Transforms all Aras Vault Server URLs into a string with '/vs' or '/VAULT' placeholder for rendering on a client 
		/// </summary>
		/// <param name="inDom">The XmlDocument containing original URIs</param>
		/// <param name="outDom">The XmlDocument transformed fileURL for rendering on a client</param>
		public void TransformVaultServerURL(XmlDocument inDom, XmlDocument outDom) {
			// Not obsolete: this is the current entry point for rewriting vault URLs in outDom for
			// the client.
			_vaultServer.TransformVaultServerUrl(inDom, outDom);
		}

		///	Transforms Url for server access (relative to absolute based on server vault URL and server port/host
		/// Example: Client Transformation: {/VaultServer:InArchive} -> TEMP_PLACEHOLDER/VaultServer/{file}
		/// Client Untransformation: TEMP_PLACEHOLDER/VaultServer/{file} -> {/VaultServer:InArchive}
		///
		/// TransformUrl rules for server ({} - variables):  Relative to absolute & client to server mapping
		///	- &lt;local host&gt;/{VAULT}  -> {VaultServer}/{file} (not exist in client)
		///	- &lt;remote host&gt;/{VAULT} -> NO_TRANSFORM (not exist on client to sever transfromation. Only absolute URLs sent to client)
		///	- {VAULT}                  -> {VaultServer}/{file}
		///	- {VaultServer}            -> {VaultServer} 
		/// </summary>
		[Obsolete("Obsolete starting from 9.3 SP5. Use TransformUrl instead.", true)]
		public string transform_url(string inputUrl, NameValueCollection table, bool forServer) {
			// The forServer flag is ignored; both overloads call the two-argument TransformUrl on
			// the server environment.
			return _serverEnvironment.TransformUrl(inputUrl, table);
		}

		///	Transforms Url for server access (relative to absolute based on server vault URL and server port/host
		/// Example: Client Transformation: {/VaultServer:InArchive} -> TEMP_PLACEHOLDER/VaultServer/{file}
		/// Client Untransformation: TEMP_PLACEHOLDER/VaultServer/{file} -> {/VaultServer:InArchive}
		///
		/// TransformUrl rules for server ({} - variables):  Relative to absolute & client to server mapping
		///	- &lt;local host&gt;/{VAULT}  -> {VaultServer}/{file} (not exist in client)
		///	- &lt;remote host&gt;/{VAULT} -> NO_TRANSFORM (not exist on client to sever transfromation. Only absolute URLs sent to client)
		///	- {VAULT}                  -> {VaultServer}/{file}
		///	- {VaultServer}            -> {VaultServer} 
		/// </summary>
		[Obsolete("Obsolete since 11.0 SP11. Use CallContext.ServerEnvironment.TransformUrl(string, NameValueCollection, string) instead.", true)]
		public string TransformUrl(string inputUrl, NameValueCollection table, bool forServer) {
			// As with transform_url, forServer has no effect here.
			return _serverEnvironment.TransformUrl(inputUrl, table);
		}

		public string GetVarValue(string name, string defaultValue) {
			// The default value is passed to the variables module, which returns it when the
			// variable is not set.
			return _innovatorVariables.GetVariableValue(name, defaultValue);
		}

		[Obsolete("Obsolete since 11.0 SP11. Use CallContext.Guid.IsIdValid(string, bool) instead.", true)]
		public static bool IsIdValid(string itemId, bool doThrowException) {
			// Static, so it works without a call context instance and goes straight to GuidModule.
			return GuidModule.IsIdValid(itemId, doThrowException);
		}

		[Obsolete("Obsolete since 11 or earlier. Throw exception or call SetErrorMessage instead.", true)]
		public bool IsPropertyNameValid(ref string propertyName) {
			// Taken by ref only to keep the old signature; the name is never changed by this call.
			return _propertyValidator.IsPropertyNameValid(propertyName);
		}

		/// <summary>
		/// Class method for modification style value in css
		/// </summary>
		/// <param name="css">Css text</param>
		/// <param name="propName">Name of property</param>
		/// <param name="styleName">Name of style</param>
		/// <param name="styleVal">Style value</param>
		/// <returns>Converted string with css</returns>
		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
		public string SetPropertyStyle(ref string css, ref string propName, ref string styleName, ref string styleVal) {
			// The rewritten css is written back through the ref argument and also returned, so
			// callers can use either one.
			css = _cssModule.SetPropertyStyleInternal(css, propName, styleName, styleVal);
			return css;
		}
	}
}
