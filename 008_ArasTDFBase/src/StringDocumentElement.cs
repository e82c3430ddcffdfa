/*
 * A run of text with uniform styling and an optional link, held as exactly one text-node child.
 * AfterParse reduces the children to a single text node and loads styles from attributes whose
 * value is "true". BeforeParse reads the link attributes to choose the link type. SetStyle styles
 * the whole run by setting attributes, or styles part of it by splitting the run into up to three
 * sibling runs in TextContainer. Every link setter goes through PrepareLinkAttributes, which
 * removes the data of the previous link kind before writing the link and linktype attributes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json;

namespace Aras.TDF.Base
{
    public class StringDocumentElement : BaseEmph
    {
        #region Fields 

        /// <summary>
        /// Set in AfterParse. Text and Length read through it, so they fail before parsing has run.
        /// </summary>
        private DocumentTextNode _textNode;
        /// <summary>
        /// Mirrors which style attributes are set to "true". SetStyle, RemoveStyle and
        /// RemoveAllStyles keep this list and the attributes in step.
        /// </summary>
        private readonly List<string> _styles = new List<string>();

        #endregion

        #region Properties
        public LinkTypes LinkType { get; protected set; }
        public override EmphTypes EmphType
        {
            get { return EmphTypes.Text; }
        }
        #endregion

        #region Constructors

        public StringDocumentElement(SchemaElementFactoryBase factory, XmlNode nodeOrigin)
            : base(factory, nodeOrigin)
        {}

        public string Text
        {
            get { return _textNode.Text; }
            set { _textNode.Text = value; }
        }
        public int Length
        {
            get { return _textNode.Text.Length; }
        }

        public bool IsLink
        {
            get { return LinkType != LinkTypes.None; }
        }

        protected override void AfterParse()
        {
            base.AfterParse();
            if (Childs.Count == 1 && Childs[0] is DocumentTextNode)
            {
                _textNode = Childs[0] as DocumentTextNode;
            }
            else
            {
                // The first text child is kept and all other children are discarded. When there is
                // no text child, a new empty text node is created.
                for (int i = 0; i < Childs.Count; i++)
                {
                    var child = Childs[i] as DocumentTextNode;
                    if (child != null)
                    {
                        _textNode = child; 
                        break;
                    }
                }

                if (_textNode == null)
                {
                    _textNode = (DocumentTextNode)Factory.CreateTextNode();
                }
                
                ClearChilds();
                AddChild(_textNode);
            }

            // Collects every attribute whose value is "true", including link="true". SetStyle
            // keeps only the six style names, so for bold="true" link="true" the string "bold link
            // " applies only bold.
            if (Origin.Attributes != null)
            {
                var style = new StringBuilder();
                foreach (XmlAttribute attribute in Origin.Attributes)
                {
                    if (attribute.Value == "true")
                    {
                        style.Append(attribute.Name + " ");
                    }
                }
                SetStyle(style.ToString());
            }
        }

        protected override void BeforeParse()
        {
            // When link is not "true", nothing is done and LinkType stays None. A ref-id means an
            // external document link. Otherwise the linktype attribute decides, and with no
            // linktype, a non-empty url attribute implies a URL link.
            if (GetAttribute("link") == "true")
            {
                var referenceId = GetAttribute("ref-id");
                if (!String.IsNullOrEmpty(referenceId))
                {
                    InitReference(referenceId);
                }
                else
                {
                    switch (GetAttribute("linktype"))
                    {
                        case "internalelement":
                            PrepareLinkAttributes(LinkTypes.InternalElement);
                            break;
                        case "url":
                            PrepareLinkAttributes(LinkTypes.Url);
                            break;
                        default:
                            if (!String.IsNullOrEmpty(GetAttribute("url")))
                            {
                                PrepareLinkAttributes(LinkTypes.Url);
                            }
                            break;
                    }
                }
            }
        }

        #endregion


        #region Methods

        public void SetStyle(string textStyle)
        {
            // Passing Length as the end asks for the whole run; the non-link branch clamps it to
            // Length - 1.
            SetStyle(textStyle, 0, Length);
        }
        public void SetStyle(string textStyle, int startRange, int endRange)
        {
            if (!String.IsNullOrEmpty(textStyle))
            {
                string[] stylesToApply = textStyle.Split(' ');
                // Links are always styled as a whole, so any requested range is widened to the
                // full text.
                if (IsLink)
                {
                    startRange = 0;
                    endRange = Length - 1;
                }
                else
                {
                    // Reorders swapped bounds and clamps both into [0, Length - 1]. With Length
                    // 10, (7, 3) becomes 3..7 and (5, 20) becomes 5..9.
                    startRange = Math.Max(0, Math.Min(Math.Min(startRange, endRange), Length - 1));
                    endRange = Math.Min(Length - 1, Math.Max(startRange, endRange));
                }

                if (startRange == 0 && endRange == Length - 1)
                {
                    foreach (var style in stylesToApply)
                    {
                        // Only these six names are stored. Other names are ignored, and a style
                        // already held is not added twice.
                        if (style == "italic" || style == "bold" || style == "strike" || style == "under" || style == "sub" || style == "sup")
                        {
                            if (!_styles.Contains(style))
                            {
                                _styles.Add(style);
                                SetAttribute(style, "true");
                            }
                        }
                    }
                }
                else
                {
                    // Partial styling needs a container to insert sibling runs into; without one,
                    // the call does nothing.
                    if (TextContainer != null)
                    {
                        // When every requested style is already on this run, the range has them
                        // too, so no split is made.
                        bool isInvalidStyle = false;
                        foreach (var style in stylesToApply)
                        {
                            if (!_styles.Contains(style))
                            {
                                isInvalidStyle = true;
                                break;
                            }
                        }
                        if (isInvalidStyle)
                        {
                            var fullText = Text;
                            // The tail element is cloned before this run's text is shortened.
                            var tailElement = Clone() as StringDocumentElement;
                            // Example: "HelloWorld!" with range 5..9 leaves this run as "Hello". A
                            // clone holding "World" gets the style and goes in at Index + 1, and
                            // the tail "!" goes in at Index + 2.
                            var newStringElement = startRange == 0
                                                       ? this
                                                       : Clone() as StringDocumentElement;
                            if (startRange != 0)
                            {
                                Text = fullText.Substring(0, startRange);
                            }
                            newStringElement.Text = fullText.Substring(startRange, endRange - startRange + 1);
                            // The new run calls SetStyle over its whole text, so the style goes
                            // through the attribute branch.
                            newStringElement.SetStyle(textStyle);
                            TextContainer.InsertChild(newStringElement, Index + 1);

                            // The text after endRange. With length 11 and endRange 9, this is
                            // Substring(10, 1).
                            string lastSegment = fullText.Substring(endRange + 1, fullText.Length - endRange - 1);
                            if (!String.IsNullOrEmpty(lastSegment))
                            {
                                newStringElement = tailElement;
                                newStringElement.Text = lastSegment;
                                TextContainer.InsertChild(newStringElement, Index + 2);
                            }
                        }
                    }
                }
            }
        }

        public void RemoveStyle(string textStyle)
        {
            if (!String.IsNullOrEmpty(textStyle))
            {
                string[] stylesToRemove = textStyle.Split(' ');
                foreach (var style in stylesToRemove)
                {
                    // Only styles currently held are removed; unknown names are ignored.
                    if (_styles.Contains(style))
                    {
                        _styles.Remove(style);
                        RemoveAttribute(style);
                    }
                }
            }
        }
        public void RemoveAllStyles()
        {
            // Attributes are removed first and the list is cleared after the loop, because
            // changing a List during foreach throws.
            foreach (var style in _styles)
            {
                RemoveAttribute(style);
            }
            _styles.Clear();
        }

        protected override void InitReference(string referenceId)
        {
            base.InitReference(referenceId);
            if (IsReferenceInited)
            {
                // Marks the run as an external-document link only after the base class has
                // resolved the reference.
                PrepareLinkAttributes(LinkTypes.ExternalDocument);
            }
        }

        public void SetLink(string targetDocumentId, string targetElementId)
        {
            if (!String.IsNullOrEmpty(targetDocumentId))
            {
                // An existing reference node with the same "document/element" path is reused, so
                // links to one target share a ref-id. Otherwise a new reference gets a fresh GUID
                // and the target attributes.
                var referenceNode =
                    Factory.GetReferenceNodeByAttribute("path", targetDocumentId + "/" + targetElementId);
                PrepareLinkAttributes(LinkTypes.ExternalDocument);
                if (referenceNode != null)
                {
                    InitReference(((XmlElement)referenceNode).GetAttribute("ref-id"));
                }
                else
                {
                    InitReference(DocumentationUtilities.NewGuid());
                    SetExternalAttribute("targetBlock", targetDocumentId);
                    SetExternalAttribute("targetElement", targetElementId);
                    SetExternalAttribute("path", targetDocumentId + "/" + targetElementId);
                    SetExternalAttribute("linkId", DocumentationUtilities.NewGuid());
                }
            }
        }

        public void SetLink(LinkTypes requiredLinkType, string linkData)
        {
            linkData = linkData ?? string.Empty;
            // Null or empty data turns any requested type into link removal.
            requiredLinkType = String.IsNullOrEmpty(linkData) ? LinkTypes.None : requiredLinkType;
            switch (requiredLinkType)
            {
                case LinkTypes.ExternalDocument:
                    // "doc/elem" is split on '/'. Data without a '/' throws, and segments after
                    // the second are ignored.
                    var nodesList = linkData.Split('/');
                    if (nodesList.Length > 1)
                    {
                        SetLink(nodesList[0], nodesList[1]);
                    }
                    else
                    {
                        throw new ArgumentException("Invalid link data is passed", "linkData");
                    }
                    break;
                case LinkTypes.Url:
                    SetLink(linkData);
                    break;
                case LinkTypes.InternalElement:
                    PrepareLinkAttributes(requiredLinkType);
                    // An internal-element target is also stored in the url attribute, which
                    // PrepareLinkAttributes removes when the link type changes.
                    SetAttribute("url", linkData);
                    break;
                default:
                    PrepareLinkAttributes(LinkTypes.None);
                    break;
            }
        }

        private void PrepareLinkAttributes(LinkTypes requiredType)
        {
            // Requesting the current type does nothing. Otherwise the old kind's data goes first;
            // for example, switching from Url to ExternalDocument removes the url attribute.
            if (requiredType != LinkType)
            {
                switch (LinkType)
                {
                    case LinkTypes.ExternalDocument:
                        RemoveReference();
                        break;
                    case LinkTypes.Url:
                    case LinkTypes.InternalElement:
                        RemoveAttribute("url");
                        break;
                }

                if (requiredType == LinkTypes.None)
                {
                    RemoveAttribute("link");
                    RemoveAttribute("linktype");
                }
                else
                {
                    SetAttribute("link", "true");
                    // The lowercased enum name, such as "internalelement", matches the linktype
                    // cases that BeforeParse reads.
                    SetAttribute("linktype", requiredType.ToString().ToLowerInvariant());
                }

                LinkType = requiredType;
            }
        }
        public void SetLink(string targetUrl)
        {
            if (!String.IsNullOrEmpty(targetUrl))
            {
                // The type is switched before validation, so a rejected URL still leaves the
                // previous link data removed.
                PrepareLinkAttributes(LinkTypes.Url);

                // Accepts an optional http or https scheme, a host ending in a dot and a 2–6
                // character part of letters or dots, and a path of word characters, spaces, dots,
                // hyphens and slashes. Ports and query strings do not match.
                var URLRegex =
                    new Regex(
                            @"^(https?:\/\/)?([\da-z\.-]+)\.([a-z\.]{2,6})([\/\w \.-]*)\/?$",
                            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

                if (URLRegex.IsMatch(targetUrl))
                {
                    var schemeRegex = new Regex(@"^(https?:\/\/)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                    targetUrl = (schemeRegex.IsMatch(targetUrl) ? String.Empty : "http://") + targetUrl;
                    SetAttribute("url", targetUrl);
                }
                else
                {
                    throw new ArgumentException("Url value is invalid.", "targetUrl");
                }
            }
        }

        public void RemoveLink()
        {
            PrepareLinkAttributes(LinkTypes.None);
        }
        #endregion
    }
}
