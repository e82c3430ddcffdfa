/*
 * Picks the discipline: non-versionable types get NeverVersioningDiscipline whatever the type,
 * Baseline and Manual map to their classes, and any other value falls back to
 * AutomaticVersioningDiscipline.
 */
namespace Aras.Server.Core
{
  internal sealed class VersioningDisciplineFactory : IVersioningDisciplineFactory
  {
    public VersioningDiscipline Create(
      bool isVersionable,
      VersioningDisciplineType versioningDisciplineType)
    {
      if (!isVersionable)
        return new NeverVersioningDiscipline();
      switch (versioningDisciplineType)
      {
        case VersioningDisciplineType.Baseline:
          return new BaselineVersioningDiscipline();
        case VersioningDisciplineType.Manual:
          return new ManualVersioningDiscipline();
        default:
          return new AutomaticVersioningDiscipline();
      }
    }
  }
}
