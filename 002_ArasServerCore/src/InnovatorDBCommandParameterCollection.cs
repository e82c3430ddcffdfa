/*
 * Holds the ordered list of parameters that a command binds before it runs. Callers append
 * parameters directly, or through helpers that build names from the table, the property and the
 * current count, or that add shared constants at most once. The name-keyed indexer returns null
 * when no parameter has that name, which is how AddConstantIfNeed knows whether to add. Count, the
 * index accessors and enumeration all read the same list, so a command sees parameters in the
 * order they were added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Aras.Server.Core
{
    /// <summary>
    /// Represents a collection of DbCommandParameter in Innovator database.
    /// </summary>
    public class InnovatorDBCommandParameterCollection : IEnumerable<InnovatorDBCommandParameter>
    {
        /// <summary>
        /// Insertion order is kept and duplicate names are not rejected here; name lookup returns
        /// the first match.
        /// </summary>
        private readonly List<InnovatorDBCommandParameter> _arrList;

        internal InnovatorDBCommandParameterCollection()
        {
            _arrList = new List<InnovatorDBCommandParameter>();
        }

        /// <summary>
        /// Size only sets the list's initial capacity; the collection still starts empty.
        /// </summary>
        internal InnovatorDBCommandParameterCollection(int size)
        {
            _arrList = new List<InnovatorDBCommandParameter>(size);
        }

        /// <summary>
        /// The parameter is added only when the criteria type is not Where, so this collection can
        /// be empty.
        /// </summary>
        internal InnovatorDBCommandParameterCollection(ItemCriteria criteria)
            : this()
        {
            Add(criteria);
        }

        /// <summary>
        /// Adds a InnovatorDBCommandParameter to the collection.
        /// </summary>
        /// <param name="param">InnovatorDBCommandParameter to add.</param>
        [ExcludeFromCodeCoverage] //wrapper that would work as long as collection code itself
        internal void Add(InnovatorDBCommandParameter param)
        {
            _arrList.Add(param);
        }

        [ExcludeFromCodeCoverage] //wrapper that would work as long as collection code itself
        internal void Add(String paramName, InnovatorDataType dataType, Object value)
        {
            _arrList.Add(new InnovatorDBCommandParameter(paramName, dataType, value));
        }

        [ExcludeFromCodeCoverage] //wrapper that would work as long as collection code itself
        internal void Add(String paramName, InnovatorDataType dataType, string sqlTypeName, Object value)
        {
            _arrList.Add(new InnovatorDBCommandParameter(paramName, dataType, sqlTypeName, value));
        }

        [ExcludeFromCodeCoverage] //Trivial
        internal string AddUnique(String tableName, String propName, InnovatorDataType dataType, object value)
        {
            var paramName = GetUniqueParamName(tableName, propName);
            Add(paramName, dataType, value);
            return paramName;
        }

        [ExcludeFromCodeCoverage] //Trivial
        internal string GetUniqueParamName(string tableName, string propName)
        {
            // The suffix is the current parameter count, so the name depends on how many
            // parameters are already in the collection.
            string seed = this.Count.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(tableName))
            {
                // Square brackets around the table name are removed, for example "[PART]" becomes
                // "PART".
                tableName = tableName.Replace("[", string.Empty).Replace("]", string.Empty);
            }

            // For tableName "[PART]", propName "config-id" and two existing parameters, this
            // builds "@PART_config_id_2" and then passes it to GetValidParamName. A null propName
            // throws NullReferenceException at the Replace call.
            return InnovatorDatabase.GetValidParamName("@" + tableName + "_" + propName.Replace("-", "_") + "_" + seed);
        }

        internal void Add(ItemCriteria itemCriteria)
        {
            // Where criteria produce no parameter, so the caller gets no entry for them.
            if (itemCriteria.CriteriaType != ItemCriteriaType.Where)
            {
                Add(itemCriteria.ParamName, itemCriteria.ParamType, itemCriteria.ParamValue);
            }
        }

        internal enum ConstantParams
        {
            Int0 = 0,
            Int1 = 1,
            Int126 = 2,

            /// <summary>
            /// intCanGet had been meant to query permissions table for can_get 
            /// generic permission id but it was not used so we reuse this 
            /// constant to return constants to caller.
            /// </summary>
            IntCanGet = 3,

            Bool0 = 4,
            Bool1 = 5
        };

        [ExcludeFromCodeCoverage] //trivial
        internal string AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams param)
        {
            String paramName;
            Object value;
            InnovatorDataType type;

            // Each constant maps to a fixed name, data type and value. The two bool constants are
            // stored as the strings "0" and "1" with the string data type, not as integers.
            switch (param)
            {
                case InnovatorDBCommandParameterCollection.ConstantParams.Int0:
                    paramName = "@$int0";
                    value = 0;
                    type = InnovatorDataType.integer_;
                    break;

                case InnovatorDBCommandParameterCollection.ConstantParams.Int1:
                    paramName = "@$int1";
                    value = 1;
                    type = InnovatorDataType.integer_;
                    break;

                case InnovatorDBCommandParameterCollection.ConstantParams.Int126:
                    paramName = "@$int126";
                    value = 126;
                    type = InnovatorDataType.integer_;
                    break;

                case InnovatorDBCommandParameterCollection.ConstantParams.IntCanGet:
                    paramName = "@$intCanGet";
                    value = int.Parse("9", CultureInfo.InvariantCulture);
                    type = InnovatorDataType.integer_;
                    break;

                case InnovatorDBCommandParameterCollection.ConstantParams.Bool0:
                    paramName = "@$bool0";
                    value = "0";
                    type = InnovatorDataType.string_;
                    break;

                case InnovatorDBCommandParameterCollection.ConstantParams.Bool1:
                    paramName = "@$bool1";
                    value = "1";
                    type = InnovatorDataType.string_;
                    break;

                default:
                    // cannot happen
                    throw new NotSupportedException("parameter=" + param.ToString());
            }

            // The name must begin with "@$"; if it does not, the call throws before anything is
            // added.
            if(!paramName.StartsWith("@$", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Constant parameter name must start with $ sign to ensure it uniqueness among other parameter names");
            }

            // Looking up by name means repeated calls return the same name and add only one
            // parameter, so SQL can reference the constant many times.
            if (this[paramName] == null)
            {
                this.Add(paramName, type, value);
            }

            return paramName;
        }

        [ExcludeFromCodeCoverage] //Difficult use case and trivial code
        internal string AddUnique(String paramName, InnovatorDataType dataType, Object value)
        {
            // The name is built with "u" as the table part, for example value "id" with five
            // existing parameters gives "@u_id_5" before GetValidParamName.
            String uniqueParamName = GetUniqueParamName("u", paramName);
            InnovatorDBCommandParameter param = new InnovatorDBCommandParameter(uniqueParamName, dataType, value);
            Add(param);

            return uniqueParamName;
        }

        [ExcludeFromCodeCoverage] //potentially used by external code
        internal void Clear()
        {
            _arrList.Clear();
        }

        [ExcludeFromCodeCoverage] //potentially used by external code
        internal Int32 Count
        {
            get
            {
                return _arrList.Count;
            }
        }

        [ExcludeFromCodeCoverage] //potentially used by external code
        internal InnovatorDBCommandParameter this[Int32 index]
        {
            get
            {
                return _arrList[index];
            }
        }

        [ExcludeFromCodeCoverage] //shortcut for array indexer
        internal virtual InnovatorDBCommandParameter this[String key]
        {
            get
            {
                // A null key throws, while a key with no match returns null.
                if (key == null)
                {
                    throw new ArgumentNullException("key");
                }

                // The scan is linear and compares names ordinally, so "@A" and "@a" are different
                // names.
                for (Int32 icnt = 0; icnt < _arrList.Count; icnt++)
                {
                    InnovatorDBCommandParameter param = _arrList[icnt];
                    if (String.Equals(param.Name, key, StringComparison.Ordinal))
                    {
                        return param;
                    }
                }

                return null;
            }
        }

        [ExcludeFromCodeCoverage] //shortcut for array indexer
        internal void Remove(InnovatorDBCommandParameter obj)
        {
            // The parameter class does not override Equals, so this removes the first entry that
            // is the same object; if none matches, nothing happens.
            _arrList.Remove(obj);
        }

        #region IEnumerable<InnovatorDBCommandParameter> Members

        [ExcludeFromCodeCoverage] //trivial
        IEnumerator<InnovatorDBCommandParameter> IEnumerable<InnovatorDBCommandParameter>.GetEnumerator()
        {
            // This is the list's own enumerator, so adding or removing parameters while
            // enumerating throws InvalidOperationException.
            return _arrList.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        [ExcludeFromCodeCoverage] //trivial
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _arrList.GetEnumerator();
        }
        #endregion
    }
}
