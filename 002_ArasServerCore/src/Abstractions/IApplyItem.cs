/*
 * Declares XML entry points for applying an item, a method, a method by name and SQL, each taking
 * the request and response documents by ref; every member carries an Obsolete attribute.
 */
using System;
using System.Xml;

namespace Aras.Server.Core.Abstractions
{
    public interface IApplyItem
    {
        /// <summary>
        /// The true flag makes any use of this property a compile error, while the other members
        /// here only warn.
        /// </summary>
        [System.Obsolete("Obsolete since 11.0 SP3. Use database.InnDatabase instead.", true)]
        InnovatorDatabase InnDatabase { get; }

        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        void ApplyItem(ref XmlDocument inDom, ref XmlDocument outDom);

        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        void ApplyMethod(ref XmlDocument inDom, ref XmlDocument outDom);

        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        bool ExecuteMethodByName(ref XmlDocument inDom, ref XmlDocument outDom, ref String methodName, ref Boolean mustBeCalled);

        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        bool ExecuteMethodByName(ref XmlDocument inDom, ref XmlDocument outDom, ref string methodName);

        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        void ApplySQL(ref XmlDocument inDom, ref XmlDocument passedOutDom);
    }
}
