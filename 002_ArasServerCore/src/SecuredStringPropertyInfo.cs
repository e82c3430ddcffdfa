/*
 * Marks secured-string properties as never selectable from the database by overriding
 * CanBeSelectedFromDatabase to always return false.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    [Serializable]
    internal class SecuredStringPropertyInfo : PropertyInfo
    {
        public SecuredStringPropertyInfo(PropertyInfoDescriptor descriptor) : base(descriptor) { }

        internal override Boolean CanBeSelectedFromDatabase
        {
            get { return false; }
        }
    }
}
