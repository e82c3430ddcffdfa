/*
 * Metadata levels; None has the default enum value 0.
 */
namespace Aras.Server.Core.OData
{
    enum MetadataLevel { None, Minimal, Full };
}
