/*
 * Image element whose source and image id live on its reference node. Parsing gives the element a
 * ref-id before the base class binds, so binding has an id to look up or create even for a new
 * image. SetImage then copies one image Item's source, id and version data onto that node.
 */
using System;
using System.Globalization;
using System.Xml;
using Aras.IOM;
using Newtonsoft.Json;

namespace Aras.TDF.Base
{
	public class ImageDocumentElement: ExternalDocumentElement {
		#region Properties

		private string _src;

		public string Src {
			get => _src;
			set {
				_src = value;
				SetExternalAttribute(DocumentationUtilities.ImageSrcAttribute, value);
			}
		}

		private string _imageId;

		public string ImageId {
			get => _imageId;
			set {
				_imageId = value;
				SetExternalAttribute(DocumentationUtilities.ImageIdAttribute, value);
			}
		}

		/// <summary>
		/// An image counts as empty until it has an image id.
		/// </summary>
		public override bool IsEmpty => string.IsNullOrEmpty(_imageId);

		#endregion

		#region Constructors

		public ImageDocumentElement(SchemaElementFactoryBase factory, XmlNode elementOrigin)
			: base(factory, elementOrigin) {}

		#endregion

		#region Methods

		protected override void BeforeParse() {
			ReferenceId = GetAttribute(DocumentationUtilities.ReferenceAttribute);
			// A fresh GUID ref-id lets the base BeforeParse bind a reference node for an image
			// that had none.
			if (string.IsNullOrEmpty(ReferenceId)) {
				SetAttribute(DocumentationUtilities.ReferenceAttribute, DocumentationUtilities.NewGuid());
			}
			base.BeforeParse();
		}

		protected override void InitReference(string referenceId) {
			base.InitReference(referenceId);
			if (IsReferenceInited) {
				// The fields are filled directly, bypassing the setters, so binding does not write
				// the values back.
				_src = GetExternalAttribute(DocumentationUtilities.ImageSrcAttribute);
				_imageId = GetExternalAttribute(DocumentationUtilities.ImageIdAttribute);
			}
		}

		public void SetImage(Item imageItem) {
			if (imageItem == null) { return; }
			int itemsCount = imageItem.getItemCount();

			// A count of -1 marks an error result and throws with its message, 0 is ignored, and
			// more than one throws. A single item of another type is also ignored.
			switch (itemsCount) {
				case -1:
					throw new ArgumentException(imageItem.getErrorString());
				case 0:
					return;
				case 1:
					if (imageItem.getType() == DocumentationUtilities.ImageItemTypeName) {
						Src = imageItem.getProperty("src");
						ImageId = imageItem.getID();
						string isCurrentValue = imageItem.getProperty("is_current");
						ReferenceProperties["isCurrent"] = isCurrentValue;
						ReferenceProperties["majorVersion"] = imageItem.getProperty("major_rev");
						ReferenceProperties["minorVersion"] = imageItem.getProperty("generation");
						ReferenceProperties["ignoreAllVersions"] = "0";
						// For an older version, the latest version's id is looked up and recorded
						// when that query succeeds.
						if (isCurrentValue != "1") {
							var lastVersionItem = Factory.InnovatorInstance.newItem(DocumentationUtilities.ImageItemTypeName, "getItemLastVersion");
							lastVersionItem.setID(imageItem.getID());
							lastVersionItem = lastVersionItem.apply();
							if (!lastVersionItem.isError()) {
								ReferenceProperties["latestVersionId"] = lastVersionItem.getID();
							}
						}
						// Stores the updated properties on the reference node as JSON.
						SetExternalAttribute("referenceProperties", JsonConvert.SerializeObject(ReferenceProperties));
					}
					break;
				default:
					throw new ArgumentException("SetImage method should be passed with only one item. Current item's count in the argument: " + imageItem.getItemCount().ToString(CultureInfo.InvariantCulture));
			}
		}

		#endregion
	}
}
