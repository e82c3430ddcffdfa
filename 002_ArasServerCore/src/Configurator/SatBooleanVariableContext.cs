using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.Configurator
{
	/// <summary>
	/// Maps each expression term to a generated boolean id and back, and indexes ids by the term's
	/// left operand for lookups by operand.
	/// </summary>
	internal class SatBooleanVariableContext
	{
		private Dictionary<ExpressionTerm, string> _storage;
		private Dictionary<string, ExpressionTerm> _reverseStorage;
		private Dictionary<ITermOperand, HashSet<string>> _indexedLeftOperands;

		internal SatBooleanVariableContext()
		{
			_storage = new Dictionary<ExpressionTerm, string>();
			_reverseStorage = new Dictionary<string, ExpressionTerm>();
			_indexedLeftOperands = new Dictionary<ITermOperand, HashSet<string>>();
		}

		internal string ConvertToBoolean(ExpressionTerm term)
		{
			if (term == null)
			{
				throw new ArgumentNullException(nameof(term));
			}

			// A term already seen keeps its first id, so equal terms always map to the same solver
			// variable.
			if (_storage.ContainsKey(term))
			{
				return _storage[term];
			}

			// Ids are 32 hex digits without dashes, from the "n" format of Guid.
			String newBooleanId = NewGuid();
			_storage.Add(term, newBooleanId);
			_reverseStorage.Add(newBooleanId, term);

			ITermOperand indexedLeftOperand = term.OperandLeft;
			if (!_indexedLeftOperands.ContainsKey(indexedLeftOperand))
			{
				_indexedLeftOperands.Add(indexedLeftOperand, new HashSet<string> { newBooleanId });
			}
			else
			{
				// Several terms can share a left operand; each adds its own id to that operand's
				// set.
				_indexedLeftOperands[indexedLeftOperand].Add(newBooleanId);
			}

			return newBooleanId;
		}

		internal IEnumerable<string> ConvertToBoolean(IList<ExpressionTerm> terms)
		{
			if (terms == null)
			{
				throw new ArgumentNullException(nameof(terms));
			}

			foreach (var term in terms)
			{
				yield return ConvertToBoolean(term);
			}
		}

		internal ExpressionTerm ConvertToTerm(String booleanId)
		{
			if (String.IsNullOrEmpty(booleanId))
			{
				throw new ArgumentNullException(nameof(booleanId));
			}

			if (!_reverseStorage.ContainsKey(booleanId))
			{
				// An id this context never issued gives null rather than throwing, so the sequence
				// overload can yield nulls.
				return null;
			}

			return _reverseStorage[booleanId];
		}

		internal IEnumerable<ExpressionTerm> ConvertToTerm(IEnumerable<string> booleanIds)
		{
			if (booleanIds == null)
			{
				throw new ArgumentNullException(nameof(booleanIds));
			}

			foreach (var booleanId in booleanIds)
			{
				yield return ConvertToTerm(booleanId);
			}
		}

		internal IEnumerable<string> LookupBooleanByOperandLeft(ITermOperand operandLeft)
		{
			if (operandLeft == null)
			{
				throw new ArgumentNullException(nameof(operandLeft));
			}

			if (!_indexedLeftOperands.ContainsKey(operandLeft))
			{
				// An operand with no terms gives null; the sequence overload filters these out, so
				// it yields an empty sequence when none match.
				return null;
			}

			return _indexedLeftOperands[operandLeft];
		}

		internal IEnumerable<string> LookupBooleanByOperandLeft(IEnumerable<ITermOperand> operandLeft)
		{
			if (operandLeft == null)
			{
				throw new ArgumentNullException(nameof(operandLeft));
			}

			return operandLeft
				.Select(LookupBooleanByOperandLeft)
				.Where(booleanCollection => booleanCollection != null)
				.SelectMany(booleanIds => booleanIds);
		}

		internal ISatBooleanVariableContextStateSnapshot CreateStateSnapshot()
		{
			return new SatBooleanVariableContextStateSnapshot(_storage, _reverseStorage, _indexedLeftOperands);
		}

		internal void SetStateSnapshot(ISatBooleanVariableContextStateSnapshot stateSnapshot)
		{
			if (stateSnapshot == null)
			{
				throw new ArgumentNullException(nameof(stateSnapshot));
			}

			// Only snapshots made by CreateStateSnapshot are accepted, since restoring needs the
			// private dictionaries.
			var snapshot = stateSnapshot as SatBooleanVariableContextStateSnapshot;
			if (snapshot == null)
			{
				throw new NotSupportedException("Unsupported state snapshot type");
			}

			// dictionaries contains only immutable variables (which implements IEquatable interface) as a keys,
			// so the shallow copy is acceptable

			// ToDictionary creates casted shallow copy of dictionary
			_storage = snapshot.Storage.ToDictionary(key => key.Key, elem => elem.Value);
			_reverseStorage = snapshot.ReverseStorage.ToDictionary(key => key.Key, elem => elem.Value);
			// Each id set is copied as well, because ConvertToBoolean adds to these sets and would
			// otherwise change the snapshot.
			_indexedLeftOperands = snapshot.IndexedLeftOperands.ToDictionary(key => key.Key, elem => new HashSet<string>(elem.Value));
		}

		private static string NewGuid()
		{
			return Guid.NewGuid().ToString("n");
		}

		/// <summary>
		///		Snapshot of the object content and state. 
		///		The main purpose of underlying object - incapsulate context all variables. 
		///		Any changes of underlying variables don't affect to this state because all dictionaries are immutable.
		///		Duplication of elements in memory doesn't make sence because all dictionaries contain only reference type,
		///		so dictionaries structure only are copied which means the reference of these entities only are copied to a new collections.
		///		Other words if there wasn't copying of structure then these reference within collections would be saved in the context.
		/// </summary>
		private class SatBooleanVariableContextStateSnapshot : ISatBooleanVariableContextStateSnapshot
		{
			internal Dictionary<ExpressionTerm, string> Storage { get; }
			internal Dictionary<string, ExpressionTerm> ReverseStorage { get; }
			internal Dictionary<ITermOperand, HashSet<string>> IndexedLeftOperands { get; }

			internal SatBooleanVariableContextStateSnapshot(Dictionary<ExpressionTerm, string> storage,
				Dictionary<string, ExpressionTerm> reverseStorage,
				Dictionary<ITermOperand, HashSet<string>> indexedLeftOperands)
			{
				// ToDictionary creates casted shallow copy of dictionary
				Storage = storage.ToDictionary(key => key.Key, elem => elem.Value);
				ReverseStorage = reverseStorage.ToDictionary(key => key.Key, elem => elem.Value);
				// Id sets are copied so later additions in the live context do not reach this
				// snapshot.
				IndexedLeftOperands = indexedLeftOperands.ToDictionary(key => key.Key, elem => new HashSet<string>(elem.Value));
			}
		}
	}
}
