/*
 * Checks that an item type's versionable flag, relationship flag and versioning discipline form a
 * supported combination, and throws NotImplementedException otherwise. Callers set the three
 * fields and then call AssertIsValid.
 */
using System;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType.Versioning
{
    internal sealed class CombinationOfIsVersionableIsRelationshipVersioningDiscipline
    {
        internal bool IsRelationship;
        internal bool IsVersionable;
        internal VersioningDisciplineType VersioningDiscipline;

        /// <summary>
        /// Supported cases: versionable relationships need Baseline, versionable non-relationships
        /// need Automatic or Manual, and non-versionable types need None, whatever the relationship
        /// flag. Example: versionable, not a relationship, with Baseline fails, and the message
        /// names Baseline.
        /// </summary>
        internal void AssertIsValid()
        {
            bool isNotImplemented = false;
            string errorMessage = null;

            if (IsVersionable)
            {
                if (IsRelationship)
                {
                    if (this.VersioningDiscipline != VersioningDisciplineType.Baseline)
                    {
                        isNotImplemented = true;
                        errorMessage = "Support of \"" + VersioningDiscipline.ToString() + "\" versioning discipline for relationships is not implemented.";
                    }
                }
                else if (this.VersioningDiscipline != VersioningDisciplineType.Automatic && this.VersioningDiscipline != VersioningDisciplineType.Manual)
                {
                    isNotImplemented = true;
                    errorMessage = "Support of \"" + VersioningDiscipline.ToString() + "\" versioning discipline for items is not implemented.";
                }
            }
            else if (this.VersioningDiscipline != VersioningDisciplineType.None)
            {
                isNotImplemented = true;
                errorMessage = "Support of \"" + VersioningDiscipline.ToString() + "\" versioning discipline for not versionable items is not implemented.";
            }

            if (isNotImplemented)
                throw new NotImplementedException(errorMessage);
        }
    }
}
