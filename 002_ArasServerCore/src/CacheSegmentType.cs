namespace Aras.Server.Core
{
    /// <summary>
    /// This chooses which database cache segment an operation targets: login-independent metadata
    /// or per-login application data.
    /// </summary>
    public enum CacheSegmentType
    {
        Metadata,    //should store AML for meta data types ((ItemType, DrRelationshipFamily, MappedDrs and so on)) that does not change regardless to login
        Application //should store only AML for application types ((AdminPermission, IdentityList, User and so on)) that differs from login to login
    };
}
