/*
 * Property info for text properties that passes its descriptor unchanged to PropertyInfo.
 */
using System;

namespace Aras.Server.Core {
    [Serializable]
    internal class TextPropertyInfo : PropertyInfo {
        #region PublicConstructors

        public TextPropertyInfo(PropertyInfoDescriptor descriptor)
            : base(descriptor) {
        }

        #endregion
    }
}
