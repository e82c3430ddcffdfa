using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Configurator;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Enum that describes enumerated type
    /// </summary>
    public class Enum
    {
        private readonly IList<INamedConstant> _namedConstantList;

        /// <summary>
        ///  The Id property
        /// </summary>
        public string Id { get; set; }
          
        /// <summary>
        /// The Name property
        /// </summary>
        public string Name { get; set; }
          
        /// <summary>
        /// DataType of named constants list.
        /// </summary>
        public DataType? DataType { get; }

        /// <summary>
        /// Enumerable of enum's named constant
        /// </summary>
        public IEnumerable<INamedConstant> NamedConstantList
        {
            get { return _namedConstantList; }
        }

        /// <summary>
        /// Constructor. It is necessary to set at least type of named types list
        /// </summary>
        /// <param name="dataType">Type of named constants list</param>
        public Enum(DataType? dataType)
        {
            // The data type is fixed at construction, but nothing checks that named constants
            // added later match it.
            this.DataType = dataType;
            _namedConstantList = new List<INamedConstant>();
        }

        /// <summary>
        /// Add new named constant
        /// </summary>
        /// <param name="namedConstant">Any implementation of named constant</param>
        /// <returns>Enum itself</returns>
        public Enum AddNamedConstant(INamedConstant namedConstant)
        {
            // Duplicates and nulls are not rejected, and with duplicate ids FindNamedConstantById
            // returns the first one added.
            _namedConstantList.Add(namedConstant);
            return this; //For comfortable Fluent Interface
        }

        /// <summary>
        /// Add new named constant
        /// </summary>
        /// <param name="id">Named constant id</param>
        /// <param name="name">Named constant name</param>
        /// <param name="value">Named constant value</param>
        /// <returns>Enum itself</returns>
        /// <typeparam name="T">Type of value</typeparam>
        public Enum AddNamedConstant<T>(string id, string name, T value)
        {
            this.AddNamedConstant
            (
                new NamedConstant<T>(id, name)
                {
                    Value = value
                }
            );
            return this; //For comfortable Fluent Interface
        }

        /// <summary>
        /// Get NamedConstant by it's Id
        /// </summary>
        /// <param name="namedConstantId">Id of constant to find</param>
        /// <returns>Found constant</returns>
        public INamedConstant FindNamedConstantById(string namedConstantId)
        {
            // Ids are compared ordinally and with case, and null is returned when there is no
            // match.
            return _namedConstantList.FirstOrDefault(x => x.Id == namedConstantId);
        }
    }
}
