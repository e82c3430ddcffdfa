/*
 * Describes a method signature as an identifier plus an ordered list of query value types. Value
 * equality compares both parts, so structurally equal definitions behave alike in hashed
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory
{
	internal sealed class MethodDefinition : IEquatable<MethodDefinition>
	{
		public MultiPartIdentifier Identifier { get; }

		public IReadOnlyList<QueryValueType> Parameters { get; }

		public MethodDefinition(MultiPartIdentifier identifier, params QueryValueType[] parameters)
		{
			Identifier = identifier;
			Parameters = parameters;
		}

		public MethodDefinition(MultiPartIdentifier identifier, IReadOnlyList<QueryValueType> parameters)
		{
			Identifier = identifier;
			Parameters = parameters;
		}

		#region Equals & GetHash

		public bool Equals(MethodDefinition other)
		{
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;

			// Parameters compare element by element in order through each QueryValueType's Equals,
			// so (String, Integer) differs from (Integer, String).
			return Identifier.Equals(other.Identifier) && Parameters.SequenceEqual(other.Parameters);
		}

		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			return obj is MethodDefinition other && Equals(other);
		}

		public override int GetHashCode()
		{
			var identifierHash = Identifier.GetHashCode();
			// Parameter hashes fold from seed 19, multiplying by 31 each step: no parameters give
			// 19, and one parameter hashing to 5 gives 19*31+5=594.
			var parametersHash = Parameters.Aggregate(19, (h, i) => h * 31 + i.GetHashCode());
			// Multiplication binds tighter than XOR, so the identifier hash is scaled by 397
			// before combining.
			return identifierHash * 397 ^ parametersHash;
		}

		#endregion

		/// <summary>
		/// Renders as the identifier followed by the parameters' own strings, comma-separated, in
		/// parentheses.
		/// </summary>
		public override string ToString() => FormattableString.Invariant($"{Identifier}({string.Join(", ", Parameters)})");
	}
}
