/*
 * Prepares an ItemType before it is added. It runs the default before-add step with the error
 * document, then fills defaults in order: implementation type, use of source access, and
 * versioning discipline. It then re-reads the relationship, versionable and discipline values and
 * checks that they form a valid combination. The defaults must be set first, so that the check
 * sees filled-in values rather than the raw request.
 */
using System;
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.MetaData.ItemType.Events.Default;
using Aras.Server.Core.MetaData.ItemType.Events.ItemType.Versioning;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType
{
    internal sealed class ExecuteItemTypeBeforeAddEventHandler : IActionHandler<ExecuteItemTypeBeforeAddEvent>
    {
        private readonly IActionProcessor _actionProcessor;

        public ExecuteItemTypeBeforeAddEventHandler(IActionProcessor actionProcessor)
        {
            _actionProcessor = actionProcessor;
        }

        public void Invoke(ExecuteItemTypeBeforeAddEvent action)
        {
            XmlElement item = action.Item;
            XmlDocument errorDom = action.ErrorDom;
            _actionProcessor
                .Process(new ExecuteDefaultBeforeAddEvent(errorDom));
            // The versioning default reads is_relationship, so these setters only fill values and
            // the later reads see their results.
            SetImplementationTypeBeforeAdd(item);
            SetUseSrcAccessBeforeAdd(item);
            SetVersioningDisciplineBeforeAdd(item);

            bool isRelationship = Helper.GetIsRelationship(item);
            bool isVersionable = Helper.GetIsVersionable(item);
            var versioningDiscipline = Helper.GetVersioningDiscipline(item);

            var checker = new CombinationOfIsVersionableIsRelationshipVersioningDiscipline
            {
                IsRelationship = isRelationship,
                IsVersionable = isVersionable,
                VersioningDiscipline = versioningDiscipline
            };
            // The combination is checked only after all defaults are applied to the item.
            checker.AssertIsValid();
        }

        private static void SetImplementationTypeBeforeAdd(XmlElement item)
        {
            // An empty implementation_type defaults to Table.
            if (string.IsNullOrEmpty(BaseXml.GetNodeElement(item, XmlAttributes.ImplementationType)))
            {
                XmlItem.SetItemProperty(item, XmlAttributes.ImplementationType, ImplementationTypeHelper.ToString(ImplementationType.Table));
            }
        }

        private static void SetUseSrcAccessBeforeAdd(XmlElement item)
        {
            var isRelationship = Helper.GetIsRelationship(item);
            var useSrcAccess = BaseXml.GetNodeElement(item, XmlAttributes.UseSrcAccess);

            // Only an empty value is filled. Relationships get "1", but a dependent item gets "0"
            // because that check runs second, so relationship plus dependent gives "0". A type
            // that is neither stays empty.
            if (string.IsNullOrEmpty(useSrcAccess))
            {
                if (isRelationship)
                {
                    useSrcAccess = "1";
                }

                if (string.Equals(BaseXml.GetNodeElement(item, XmlAttributes.IsDependent), "1", StringComparison.Ordinal))
                {
                    useSrcAccess = "0";
                }

                if (!string.IsNullOrEmpty(useSrcAccess))
                {
                    XmlItem.SetItemProperty(item, XmlAttributes.UseSrcAccess, useSrcAccess);
                }
            }
        }

        private static void SetVersioningDisciplineBeforeAdd(XmlElement item)
        {
            if (Helper.GetIsVersionable(item))
            {
                // A versionable type with no discipline gets Baseline if it is a relationship, and
                // Automatic otherwise.
                if (Helper.GetVersioningDiscipline(item) == VersioningDisciplineType.None)
                {
                    var versioningDiscipline = Helper.GetIsRelationship(item)
                        ? VersioningDisciplineType.Baseline
                        : VersioningDisciplineType.Automatic;
                    XmlItem.SetItemProperty(item, XmlAttributes.ManualVersioning, VersioningDisciplineTypeHelper.ToString(versioningDiscipline));
                }
            }
            else
            {
                // A non-versionable type has its versioning property explicitly set to null,
                // whatever the request held.
                XmlItem.SetItemPropertyNull(item, XmlAttributes.ManualVersioning, true);
            }
        }
    }
}
