/*
 * Builds a VersioningDiscipline from a versionable flag and a discipline type.
 */
namespace Aras.Server.Core
{
    internal interface IVersioningDisciplineFactory
    {
        VersioningDiscipline Create(bool isVersionable, VersioningDisciplineType versioningDisciplineType);
    }
}
