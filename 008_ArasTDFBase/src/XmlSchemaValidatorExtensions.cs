/*
 * Extension methods that step an XmlSchemaValidator through a sequence of element names, without a
 * real document, to learn what may appear at a child position of a context node. Each probe starts
 * the context element and skips its attributes. It then replays the element children before the
 * position with their validation skipped. Last, it either asks for the expected particles or
 * validates one or more candidates followed by the remaining children. Validator exceptions are
 * caught and become an Invalid result or are ignored, so a probe yields a verdict rather than
 * throwing. Each probe leaves the validator inside the context element, which is why the helper
 * builds a new validator for every call.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;

namespace Aras.TDF.Base
{
  internal static class XmlSchemaValidatorExtensions
  {
    #region Methods

    /// <summary>
    /// Returns the particles that may follow the child at childIndexInContextNode. The index here
    /// counts element children only, so text and comment nodes do not shift it. If the index is
    /// past the last element child, every child is replayed.
    /// </summary>
    internal static XmlSchemaParticle[] GetAppendCandidates(this XmlSchemaValidator validator,
      XmlSchemaValidatorHelper validatorHelper, XmlNode contextNode, int childIndexInContextNode)
    {
      var contextElementName = validatorHelper.GetXmlQualifiedNameByNodeName(contextNode.Name);
      validator.StartElementValidation(contextElementName);
      validator.SkipAttributesValidation(null);
      var firstElementNodeIndex = 0;
      foreach (XmlNode childNode in contextNode.ChildNodes)
      {
        if (childNode is XmlElement)
        {
          XmlQualifiedName chilNodeQualifiedName = validatorHelper.GetXmlQualifiedNameByNodeName(childNode.Name);
          validator.SkipElementValidation(chilNodeQualifiedName);
          // Checked after the skip, so the child at the index is itself consumed. With index 1,
          // the first two element children are replayed and the result is what may follow the
          // second one.
          if (firstElementNodeIndex >= childIndexInContextNode)
          {
            break;
          }

          firstElementNodeIndex++;
        }
      }

      return validator.GetExpectedParticles();
    }

    /// <summary>
    /// Existing children are not replayed, so the result is what the content model allows as the
    /// first child.
    /// </summary>
    internal static XmlSchemaParticle[] GetInsertCandidates(this XmlSchemaValidator validator,
      XmlSchemaValidatorHelper validatorHelper, XmlNode contextNode)
    {
      var contextElementName = validatorHelper.GetXmlQualifiedNameByNodeName(contextNode.Name);
      validator.StartElementValidation(contextElementName);
      validator.SkipAttributesValidation(null);
      return validator.GetExpectedParticles();
    }

    /// <summary>
    /// Tests whether candidateName may stand just before ChildNodes[childIndexInContextNode].
    /// Children before that index are skipped, the candidate is validated, and then every later
    /// element child is validated after it. The result is false if the candidate or any later
    /// sibling fails to start.
    /// </summary>
    internal static bool TryCandidateAt(this XmlSchemaValidator validator, XmlSchemaValidatorHelper validatorHelper,
      XmlNode contextNode, int childIndexInContextNode, XmlQualifiedName candidateName)
    {
      bool result = true;

      var contextElementName = validatorHelper.GetXmlQualifiedNameByNodeName(contextNode.Name);
      validator.StartElementValidation(contextElementName);
      validator.SkipAttributesValidation(null);
      // Validates one element with no attributes. An invalid start sets the shared result to
      // false, and SkipToEndElement passes over the element's content, so its own children need
      // not be replayed.
      Action<XmlQualifiedName> validateSingleNode = (XmlQualifiedName elementName) =>
      {
        XmlSchemaInfo info = validator.StartElementValidation(elementName);
        if (info.Validity == XmlSchemaValidity.Invalid)
        {
          result = false;
          return;
        }

        validator.SkipAttributesValidation(null);
        validator.SkipToEndElement(info);
      };

      var childElementsCount = contextNode.ChildNodes.Count;
      // Non-element nodes map to null and are passed over, but they still count toward the index,
      // which addresses ChildNodes directly.
      Func<int, XmlQualifiedName> getChildNameByIndex = (int index) =>
      {
        var childNode = contextNode.ChildNodes[index];
        if (!(childNode is XmlElement))
        {
          return null;
        }

        return validatorHelper.GetXmlQualifiedNameByNodeName(childNode.Name);
      };

      // Declared outside the loop so the second loop resumes at the insertion point. With index 2
      // and four children, children 0 and 1 are skipped, the candidate is validated, then children
      // 2 and 3 are validated.
      var i = 0;
      for (i = 0; i < childIndexInContextNode; i++)
      {
        var childElementName = getChildNameByIndex(i);
        if (childElementName != null)
        {
          validator.SkipElementValidation(childElementName);
        }
      }

      validateSingleNode(candidateName);
      for (; i < childElementsCount; i++)
      {
        var xmlQualifiedName = getChildNameByIndex(i);
        if (xmlQualifiedName != null)
        {
          validateSingleNode(xmlQualifiedName);
        }
      }

      return result;
    }

    /// <summary>
    /// Like TryCandidateAt, but inserts a whole sequence of candidates at the position before the
    /// remaining children are checked. One invalid candidate or sibling makes the result false.
    /// </summary>
    internal static bool TryCandidatesAt(this XmlSchemaValidator validator, XmlSchemaValidatorHelper validatorHelper,
      XmlNode contextNode, int childIndexInContextNode, IEnumerable<XmlQualifiedName> candidates)
    {
      bool result = true;

      var contextElementName = validatorHelper.GetXmlQualifiedNameByNodeName(contextNode.Name);
      validator.StartElementValidation(contextElementName);
      validator.SkipAttributesValidation(null);
      Action<XmlQualifiedName> validateSingleNode = (XmlQualifiedName elementName) =>
      {
        XmlSchemaInfo info = validator.StartElementValidation(elementName);
        if (info.Validity == XmlSchemaValidity.Invalid)
        {
          result = false;
          return;
        }

        validator.SkipAttributesValidation(null);
        validator.SkipToEndElement(info);
      };

      var childElementsCount = contextNode.ChildNodes.Count;
      Func<int, XmlQualifiedName> getChildNameByIndex = (int index) =>
      {
        var childNode = contextNode.ChildNodes[index];
        if (!(childNode is XmlElement))
        {
          return null;
        }

        return validatorHelper.GetXmlQualifiedNameByNodeName(childNode.Name);
      };

      var i = 0;
      for (i = 0; i < childIndexInContextNode; i++)
      {
        var childElementName = getChildNameByIndex(i);
        if (childElementName != null)
        {
          validator.SkipElementValidation(childElementName);
        }
      }

      // Candidates are validated in enumeration order. An empty sequence only re-checks the
      // existing children from the position on.
      foreach (var candidate in candidates)
      {
        validateSingleNode(candidate);
      }

      for (; i < childElementsCount; i++)
      {
        var xmlQualifiedName = getChildNameByIndex(i);
        if (xmlQualifiedName != null)
        {
          validateSingleNode(xmlQualifiedName);
        }
      }

      return result;
    }

    /// <summary>
    /// Wraps ValidateElement. With no validation event handler the validator throws on an element
    /// that is not allowed, and that exception is turned into an Invalid SchemaInfo instead of
    /// propagating.
    /// </summary>
    internal static XmlSchemaInfo StartElementValidation(this XmlSchemaValidator validator,
      XmlQualifiedName nodeName)
    {
      var info = new XmlSchemaInfo();
      try
      {
        validator.ValidateElement(nodeName.Name, nodeName.Namespace, info);
      }
      catch (Exception)
      {
        info.Validity = XmlSchemaValidity.Invalid;
      }

      return info;
    }

    /// <summary>
    /// Consumes one element whole without checking its validity, so replaying existing children
    /// never stops a probe.
    /// </summary>
    internal static void SkipElementValidation(this XmlSchemaValidator validator, XmlQualifiedName nodeName)
    {
      validator.StartElementValidation(nodeName);
      validator.SkipAttributesValidation(null);
      validator.SkipToEndElement(null);
    }

    /// <summary>
    /// Ends the attribute phase with none supplied. Errors here, such as missing required
    /// attributes, are swallowed so they cannot affect element-order probes.
    /// </summary>
    internal static void SkipAttributesValidation(this XmlSchemaValidator validator, XmlSchemaInfo info)
    {
      try
      {
        validator.ValidateEndOfAttributes(info);
      }
      catch (Exception)
      {
      }
    }

    #endregion
  }
}
