/*
 * Kinds of upsert request; None has the default enum value 0.
 */
namespace Aras.Server.Core.OData
{
    enum UpsertType { None, InsertOnly, UpdateOnly, InsertOrUpdate }
}
