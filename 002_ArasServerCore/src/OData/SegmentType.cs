/*
 * Kinds of segment that can make up a resource path.
 */
namespace Aras.Server.Core.OData
{
    enum SegmentType { ItemType, Method, Property, SystemSegment }
}
