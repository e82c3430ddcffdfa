/*
 * Holds the inputs for building a database command parameter when adding an item, plus a delegate
 * that can supply values for special properties.
 */
using System;

namespace Aras.Server.Core
{
    internal class AddGetDbCommandParameterArgs : BaseGetDbCommandParameterArgs
    {
        internal LifeCycleMapInfo DefaultLcMap { get; set; }
        internal string ParentTypeName { get; set; }
        internal Func<string, AddGetDbCommandParameterArgs, Abstractions.Internal.ObjectModel.Generic.Property<string>> OverrideValueForSpecialProperties;
    }
}
