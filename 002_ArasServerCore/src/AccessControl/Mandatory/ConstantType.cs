/*
 * Represents the constant argument type used in policy method definitions and exposes it as one
 * shared instance. Any two ConstantType values compare equal, and the hash code depends only on
 * the runtime type.
 */
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal sealed class ConstantType : QueryValueType
    {
        /// <summary>
        /// The private constructor makes this the only instance handed out.
        /// </summary>
        public static ConstantType Instance { get; } = new();
        
        private ConstantType()
        {
        }
        
        public override bool Equals(QueryValueType other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return other is ConstantType;
        }
        
        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }
        
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Other runtime types are rejected here, so the cast below cannot fail.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((ConstantType)obj);
        }

        public override string ToString()
        {
            return "Constant";
        }
    }
}
