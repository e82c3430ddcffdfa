/*
 * Abstract base that makes subclasses define typed equality, object equality and a matching hash
 * code.
 */
using System;

namespace Aras.Server.Core.AccessControl.Mandatory
{
	internal abstract class QueryValueType : IEquatable<QueryValueType>
	{
		public abstract bool Equals(QueryValueType other);
		public abstract override int GetHashCode();
		public abstract override bool Equals(object obj);
	}
}
