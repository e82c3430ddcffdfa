/*
 * Serves Form metadata through the base controller, using the getformfordisplay action and its
 * default name-or-id request.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class FormRequestController : ItemTypeRequestController
    {
        internal FormRequestController(ICallContextInternal callContext, bool ifGetForm) : base(callContext, ifGetForm, "getformfordisplay")
        {
            Type = "Form";
        }
    }
}
