/*
 * Checks a classification hierarchy, given as a JArray of edge objects with fromRefId and toRefId,
 * against a list of classes. An entry with a toRefId and no fromRefId is the root. Validate runs
 * the checks in a fixed order and stops at the first one that fails. HasError then holds the
 * result, and ValidationErrors holds that check's single message key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Aras.Server.Core.ExtendedClassification.DataMigration;

internal class XTreeHierarchyValidator
{
    private readonly List<string> _allRefIds;
    private readonly List<XClassInfo> _xClassInfosClasses;

    internal List<string> ValidationErrors { get; }

    internal JArray Hierarchy { get; }

    internal bool HasError { get; private set; }

    public XTreeHierarchyValidator(JArray hierarchy, List<XClassInfo> xClasses)
    {
        Hierarchy = hierarchy;
        _xClassInfosClasses = xClasses;
        // The ref ids are collected once here. Edits to Hierarchy after construction are not seen
        // by the consistency check.
        _allRefIds = GetAllRefIdsFromHierarchy();
        ValidationErrors = new List<string>();
    }

    internal void Validate()
    {
        // Because || short-circuits, later checks do not run after a failure. Reordering these
        // calls changes which error key is reported.
        HasError = BadReferenceToRefId()
                   || BadReferenceFromRefId()
                   || InvalidRootReference()
                   || MoreOneRoot()
                   || EqualFromAndToRefIds()
                   || DuplicatedEdges()
                   || DuplicatedToRefId()
                   || IsNotConsistentWithXClassesList();
    }

    private List<string> GetAllRefIdsFromHierarchy()
    {
        var toRefIds = Hierarchy
            .Where(x => x?["toRefId"] != null)
            .Select(x => x["toRefId"].ToString()).ToList();
        var fromRefIds = Hierarchy
            .Where(x => x?["fromRefId"] != null)
            .Select(x => x["fromRefId"].ToString()).ToList();

        // Union removes duplicates, so each ref id used as either end of an edge appears once.
        return toRefIds.Union(fromRefIds).ToList();
    }

    private bool IsNotConsistentWithXClassesList()
    {
        var allRefIdsFromXClasses = _xClassInfosClasses.Select(cls => cls?.RefId).ToList();
        // Only one direction is checked. Every ref id in the hierarchy must belong to some class,
        // but classes absent from the hierarchy are allowed.
        var isNotConsistent = _allRefIds.Except(allRefIdsFromXClasses).Any();

        if (isNotConsistent)
        {
            ValidationErrors.Add("xTreeValidation_NotConsistent");
        }

        return isNotConsistent;
    }

    private bool InvalidRootReference()
    {
        var invalidRootReference = !Hierarchy.Any(x => x != null && x["fromRefId"] == null && x["toRefId"] != null);

        if (invalidRootReference)
        {
            ValidationErrors.Add("xTreeValidation_NotRoot");
        }

        return invalidRootReference;
    }

    private bool BadReferenceToRefId()
    {
        // A JSON null is a JValue, not a C# null, so it passes a null test and its ToString is
        // empty. A child entry with "toRefId": null therefore fails here.
        var badReferenceToRefId = Hierarchy.Any(x => x?["fromRefId"] != null && string.IsNullOrEmpty(x["toRefId"]?.ToString()));

        if (badReferenceToRefId)
        {
            ValidationErrors.Add("xTreeValidation_BadReferenceToRefId");
        }

        return badReferenceToRefId;
    }


    private bool BadReferenceFromRefId()
    {
        // Counts entries that have a toRefId and a fromRefId that is missing or empty. More than
        // one fails. Two roots with no fromRefId are reported here rather than by MoreOneRoot,
        // because this check runs first.
        var badReferenceFromRefId = Hierarchy.Count(x => x?["toRefId"] != null && string.IsNullOrEmpty(x["fromRefId"]?.ToString())) > 1;

        if (badReferenceFromRefId)
        {
            ValidationErrors.Add("xTreeValidation_BadReferenceFromRefId");
        }

        return badReferenceFromRefId;
    }

    private bool DuplicatedToRefId()
    {
        // Each node may have only one parent. The edges A→C and B→C share toRefId C and fail.
        var refs = Hierarchy.Where(x => x?["fromRefId"] != null && x["toRefId"] != null).Select(x => x["toRefId"].ToString()).ToList();
        var duplicatedToRefId = refs.Count != refs.Distinct().Count();

        if (duplicatedToRefId)
        {
            ValidationErrors.Add("xTreeValidation_DuplicatedToRefId");
        }

        return duplicatedToRefId;
    }

    private bool DuplicatedEdges()
    {
        // Edges are grouped by their joined from and to ids, so the same pair listed twice, such
        // as A→B and A→B, fails.
        var isDuplicateEdges = Hierarchy
            .Where(x => x["fromRefId"] != null && x["toRefId"] != null)
            .Select(x => $"{x["fromRefId"]?.ToString()}{x["toRefId"]}")
            .GroupBy(grp => grp)
            .Any(grp => grp.Count() > 1);

        if (isDuplicateEdges)
        {
            ValidationErrors.Add("xTreeValidation_DuplicatedEdges");
        }

        return isDuplicateEdges;
    }

    private bool MoreOneRoot()
    {
        var moreOneRoot = Hierarchy.Count(x => x != null && x["fromRefId"] == null && x["toRefId"] != null) > 1;

        if (moreOneRoot)
        {
            ValidationErrors.Add("xTreeValidation_MoreOneRoot");
        }

        return moreOneRoot;
    }

    private bool EqualFromAndToRefIds()
    {
        // Rejects self-loops such as A→A.
        var equalFromAndToRefIds = Hierarchy.Any(x => x["fromRefId"] != null && x["toRefId"] != null && x["fromRefId"].ToString() == x["toRefId"].ToString());

        if (equalFromAndToRefIds)
        {
            ValidationErrors.Add("xTreeValidation_EqualFromAndToRefIds");
        }

        return equalFromAndToRefIds;
    }
}
