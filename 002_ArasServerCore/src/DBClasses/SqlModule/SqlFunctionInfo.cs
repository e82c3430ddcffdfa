/*
 * Holds a database function's or procedure's name, schema, stored definition text and kind.
 */
namespace Aras.Server.Core.DBClasses.SqlModule;

internal sealed record SqlFunctionInfo()
{
    public string Name { get; init; }
    public string Schema { get; init; }
    public string Definition { get; init; }
    public bool IsProcedure { get; init; }
}
