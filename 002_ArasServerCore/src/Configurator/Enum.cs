/*
 * Holds an identified, named list of named constants tied to an optional data type. Constants are
 * added through chainable AddNamedConstant calls: one takes a ready constant, and the other builds
 * a NamedConstant<T> from an id, a name and a value. They are looked up by exact id.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.Configurator
{
    public class Enum
    {
        private readonly IList<INamedConstant> _namedConstantList;

        public string Id { get; set; }

        public string Name { get; set; }

        public DataType? DataType { get; }

        public  IEnumerable<INamedConstant> NamedConstantList { get => _namedConstantList; }

        public Enum(DataType? dataType)
        {
            DataType = dataType;
            _namedConstantList = new List<INamedConstant>();
        }

        public Enum AddNamedConstant(INamedConstant namedConstant)
        {
            _namedConstantList.Add(namedConstant);
            return this;
        }

        public Enum AddNamedConstant<T>(string id, string name, T value)
        {
            AddNamedConstant(new NamedConstant<T>(id, name) { Value = value });
            return this;
        }

        public INamedConstant FindNamedConstantById(string namedConstantId)
        {
            // Returns null when no id matches. The list keeps insertion order and accepts
            // duplicates, so with duplicate ids the first one added is returned.
            return _namedConstantList.FirstOrDefault(x => x.Id == namedConstantId);
        }
    }
}
