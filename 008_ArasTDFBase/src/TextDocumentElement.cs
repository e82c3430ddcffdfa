/*
 * Holds a text element's ordered runs, which are plain strings or embedded element references, and
 * keeps that list in step with the children. Text joins only the plain string runs, and setting it
 * replaces all children with one string. New runs are created from the emph element name chosen at
 * construction, taken from the first existing run or from the schema. AddString does nothing until
 * that name is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using Aras.IOM;


namespace Aras.TDF.Base
{
	public class TextDocumentElement : DocumentSchemaElement
	{
		private readonly List<BaseEmph> _emphs = new List<BaseEmph>();
		private string _emphElementName;

		/// <summary>
		/// Builds a new list on each call, so changes to it don't reach the element.
		/// </summary>
		public IList<StringDocumentElement> Strings { get { return _emphs.OfType<StringDocumentElement>().ToList(); } }
		public IList<BaseEmph> Emphs { get { return _emphs; } }

		/// <summary>
		/// Counts every run, element references included.
		/// </summary>
		public int StringCount { get { return _emphs.Count; } }
		public string Text {
			get
			{
				var result = new StringBuilder();

				foreach (var emph in _emphs)
				{
					if (emph is StringDocumentElement stringEmph)
						result.Append(stringEmph.Text);
				}

				return result.ToString();
			}
			set
			{
				ClearChilds();

				if (string.IsNullOrEmpty(value) == false)
					AddString(value);
			}
		}
		/// <summary>
		/// Rebuilds Text on every read.
		/// </summary>
		public int Length { get { return Text.Length; } }

		public TextDocumentElement(SchemaElementFactoryBase factory, XmlNode elementOrigin)
			: this(factory, elementOrigin, string.Empty)
		{			
		}

		public TextDocumentElement(SchemaElementFactoryBase factory, XmlNode elementOrigin, string initialText)
			: base(factory, elementOrigin)
		{
			Initialize(initialText);
		}

		protected void Initialize(string initialText)
		{
			if (StringCount > 0)
			{
				var previousEmph = _emphs[0];
				_emphElementName = previousEmph.NodeName;
			}
			else
			{
				var emphNames = Factory.GetExpectedChildNames(this, SchemaNodeDataTypes.String);
				if (emphNames.Length > 0)
				{
					_emphElementName = emphNames[0];
					// Empty initial text only clears the children.
					Text = initialText;
				}
			}
		}

		public override void ClearChilds()
		{
			base.ClearChilds();
			_emphs.Clear();
		}

		public void RegisterString(DocumentSchemaElement targetElement)
		{
			var targetString = targetElement as BaseEmph;

			// Runs belonging to another text element, or already listed, are ignored. Placement
			// follows the preceding string runs in Childs, in the same way as the table's
			// RegisterRow.
			if (targetString != null && targetString.TextContainer == this && _emphs.Contains(targetString) == false)
			{
				var targetIndex = -1;

				for (var c = 0; c < Childs.Count; c++)
				{
					var currentElement = Childs[c];

					if (currentElement == targetString)
						break;

					if (currentElement.SchemaType.HasFlag(SchemaNodeDataTypes.String))
						targetIndex = (currentElement as BaseEmph).Index;
				}

				_emphs.Insert(targetIndex + 1, targetString);
				targetString.Index = targetIndex + 1;
			}
		}

		protected void RefreshIndexes()
		{
			for (var c = 0; c < _emphs.Count; c++)
				_emphs[c].Index = c;
		}

		public void AddString(string textContent)
		{
			AddString(textContent, StringCount, string.Empty);
		}
		public void AddString(string textContent, string textStyle)
		{
			AddString(textContent, StringCount, textStyle);
		}
		public void AddString(string textContent, int itemIndex)
		{
			AddString(textContent, itemIndex, string.Empty);
		}
		public void AddString(string textContent, int itemIndex, string textStyle)
		{
			// Nothing is inserted when no emph element name is known or when the factory doesn't
			// return a StringDocumentElement.
			if(string.IsNullOrEmpty(_emphElementName) == false)
			{
				var templateString = Factory.NewEmph(_emphElementName, EmphTypes.Text) as StringDocumentElement;

				if (templateString != null)
				{
					templateString.Text = textContent;
					templateString.SetStyle(textStyle);
					InsertChild(templateString, itemIndex);
				}
			}
		}
		/// <summary>
		/// Wraps an existing element in an element-reference run at the given index.
		/// </summary>
		public void AddString(DocumentSchemaElement element, int index)
		{
			if (string.IsNullOrEmpty(_emphElementName) == false)
			{
				var templateString = Factory.NewEmph(_emphElementName, EmphTypes.Element) as ElementStringDocumentElement;

				if (templateString != null)
				{
					templateString.Element = element;
					InsertChild(templateString, index);
				}
			}
		}

		public override void OnChange()
		{
			if (IsParsing == false)
				RefreshIndexes();
		}

		public void RemoveString()
		{
			// With no runs the index is -1, which fails the range check, so nothing happens.
			RemoveString(StringCount - 1);
		}
		public void RemoveString(int itemIndex)
		{
			if (itemIndex >= 0 && itemIndex < StringCount)
			{
				var child = _emphs[itemIndex];
				_emphs.Remove(child);
				RemoveChild(child);
			}
		}
	}
}
