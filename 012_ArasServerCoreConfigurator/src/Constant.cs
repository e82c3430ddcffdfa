using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Constant.
    /// </summary>
    /// <typeparam name="T">Can be Int, String or DateTime only</typeparam>
    public class Constant<T>
    {
        /// <summary>
        /// Value of constant
        /// </summary>
        public T Value { get; set; }

        /// <summary>
        /// Return the type of constant value
        /// </summary>
        public Type ValueType { get { return typeof(T); } }

        /// <summary>
        /// This list is the same set as the converter's type table, and adding a type here alone
        /// would still leave it rejected by ToXml.
        /// </summary>
        private static readonly List<Type> AcceptableTypes = new List<Type>()
                                                                 {
                                                                    typeof(int),
                                                                    typeof(string),
                                                                    typeof(DateTime)
                                                                 };

        private static readonly string AcceptableTypeNamesJoined = string.Join(", ", AcceptableTypes.Select(x => x.Name));

        /// <summary>
        /// Default constructor
        /// </summary>
        public Constant()
        {
            // The type check runs in the constructor because generic constraints cannot limit T to
            // these three types, so an unsupported T fails at construction rather than at compile
            // time.
            if (!AcceptableTypes.Contains(typeof(T)))
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Type can be {0} only", AcceptableTypeNamesJoined));
        }

        /// <summary>
        /// Setup constant with specified value
        /// </summary>
        /// <param name="value">the value to set</param>
        public Constant(T value) : this() //call for check type one time
        {
            this.Value = value;
        }
    }
}
