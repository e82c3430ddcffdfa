/*
 * A configurator variable whose DataType, once known, constrains the Enum that may be assigned.
 */
using System;
using System.Collections.Concurrent;

namespace Aras.Server.Core.Configurator
{
    public class Variable
    {
        private Enum _enum;

        public string Id { get; set; }
        public string Name { get; set; }
        public DataType? DataType { get; private set; }
        public BehaviorType BehaviorType { get; set; }

        public Enum Enum
        {
            get => _enum;
            // Null clears the enum but leaves DataType as is. A first non-null enum fixes DataType
            // when none was given: new Variable(null) followed by an Int enum sets DataType to
            // Int, after which assigning a String enum throws InvalidOperationException.
            set
            {
                if (value == null)
                {
                    _enum = value;
                    return;
                }

                if (DataType == null)
                {
                    DataType = value.DataType;
                }
                else if (DataType != value.DataType)
                {
                    throw new InvalidOperationException();
                }

                _enum = value;
            }
        }

        public Variable(DataType? dataType, BehaviorType behaviorType = BehaviorType.ExactlyOne)
        {
            DataType = dataType;
            BehaviorType = behaviorType;
        }
    }
}
