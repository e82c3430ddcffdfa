/*
 * Serves CommandBarSection metadata. A get-item request becomes applyaml AML that fetches the
 * section whose escaped query id sits in the id attribute; other requests get the base cache-date
 * metadata for CommandBarSection.
 */
using System.Globalization;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class CommandBarSectionRequestController : ItemTypeRequestController
    {
        internal CommandBarSectionRequestController(ICallContextInternal callContext, bool IfGetCommandBarSection)
            : base(callContext, IfGetCommandBarSection, "applyaml")
        {
            Type = "CommandBarSection";
        }

        protected override string BuildRequestDom()
        {
            return string.Format(CultureInfo.InvariantCulture, "<AML><Item type='CommandBarSection' action='get' id='{0}'/></AML>", System.Security.SecurityElement.Escape(CCO.ContextII.Request.Query["id"]));
        }
    }
}
