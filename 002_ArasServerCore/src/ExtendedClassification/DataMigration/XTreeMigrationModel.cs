/*
 * Builds the migration model of one classification tree from cached tree data. The constructor
 * first validates the stored hierarchy and throws ArgumentException with the looked-up messages
 * joined by ", ". It then creates one XClassMigrationModel per class, recording the class's own
 * property ids, its flattened properties and its permissions. The class whose id equals the tree's
 * root class id becomes RootXClass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aras.Server.Core.ExtendedClassification.DataMigration;

internal class XTreeMigrationModel
{
    internal string Id { get; set; }
    
    internal XClassMigrationModel RootXClass { get; }
    
    internal ICollection<XClassMigrationModel> XClasses { get; set; }
    
    internal JArray Hierarchy { get; set; }

    internal bool SelectOnlySingleClass { get; }

    internal bool SelectOnlyLeafClass { get; }

    internal XTreeHierarchyValidator XTreeHierarchyValidator { get; }

    internal XClassificationTreeInfo XTreeInfo { get; }

    public XTreeMigrationModel(string xTreeId, ICacheXProperties cache, IErrorLookup errorLookup)
    {
        Id = xTreeId;
        XClasses = new List<XClassMigrationModel>();

        XTreeInfo = cache.GetXClassificationTreeInfo(xTreeId);
        SelectOnlySingleClass = XTreeInfo.SelectOnlySingleClass;
        SelectOnlyLeafClass = XTreeInfo.SelectOnlyLeafClass;

        var xClassInfos = XTreeInfo.GetXClasses(cache);

        // The stored hierarchy is read as the JSON array of edge objects that the validator
        // inspects.
        Hierarchy = JsonConvert.DeserializeObject(XTreeInfo.ClassificationHierarchy) as JArray;
        XTreeHierarchyValidator = new XTreeHierarchyValidator(Hierarchy, xClassInfos);
        XTreeHierarchyValidator.Validate();

        if (XTreeHierarchyValidator.HasError)
        {
            // Each validation key is turned into a message by errorLookup. Only one key is
            // present, because Validate stops at the first failure.
            throw new ArgumentException(string.Join(", ", XTreeHierarchyValidator.ValidationErrors.Select(errorLookup.Lookup).ToList()));
        }
        
        var rootClassId = XTreeInfo.GetRootClassId(cache);
        
        foreach (var xClass in xClassInfos)
        {
            var isRoot = rootClassId == xClass.Id;
            var label = xClass.Label;
            var xPropertiesSortOrder = xClass.XPropertiesSortOrder;
            
            var xClassMigration = new XClassMigrationModel(xClass.Id, xClass.RefId, isRoot, xPropertiesSortOrder)
            {
                XClassPermissionsMigrationModel =
                    new XClassPermissionsMigrationModel(xClass.XClassificationPermissions,
                        xClass.XClassificationPropValuePermissions)
            };
            
            // ToList reads the own ids once, so they can be reused by the Contains check for every
            // flattened property.
            IEnumerable<string> ownPropertiesIds = xClass.GetClassPropertiesId().ToList();
            foreach (var ownPropetyId in ownPropertiesIds)
            {
                xClassMigration.XPropertyOwn.Add(new XPropertyMigrationModel
                {
                    Id = ownPropetyId
                });
            }
            
            // Element 1 of the sequence is taken as the parent. A sequence shorter than two gives
            // null, so parentClassProperties stays null and no override check is made.
            var parentClass = XTreeInfo.GetSelfAndParentClasses(xClass.Id, cache).ElementAtOrDefault(1);
            var parentClassProperties = parentClass?.GetClassPropertiesFlatten(cache);

            var xClassProperties = xClass.GetClassPropertiesFlatten(cache);
            foreach (var xProperty in xClassProperties.Values)
            {
                var isOwn = ownPropertiesIds.Contains(xProperty.Id);
                // True only when the parent's flattened set also has this property id and
                // CompareOverridableProperty returns true for the pair.
                var checkOverrides = parentClassProperties != null && parentClassProperties.TryGetValue(xProperty.Id, out var parentProp) 
                                                                   && xProperty.CompareOverridableProperty(parentProp);
                    
                // An own property that meets that test stops the whole migration. The message
                // names the property by label, or by name, and the class by label, or by name.
                if (isOwn && checkOverrides)
                {
                    throw new InvalidOperationException(errorLookup.Lookup("xTreeValidation_PropertyDoesNotHaveOverrides", xProperty.Label ?? xProperty.Name, label ?? xClass.Name));
                }
                
                // Every entry of the flattened set is recorded, own or not, with its inactive,
                // required, default and override-required values.
                xClassMigration.XClassXPropertyFlatten.Add(new XPropertyMigrationModel
                {
                    Id = xProperty.Id,
                    IsInactive = xProperty.IsInactive,
                    IsRequired = xProperty.IsRequired,
                    DefaultValue = xProperty.DefaultValue,
                    OverrideIsRequired = xProperty.OverriddenIsRequired.IsOverridden
                });
            }

            XClasses.Add(xClassMigration);
            if (isRoot)
            {
                // If no class id equals rootClassId, RootXClass stays null.
                RootXClass = xClassMigration;
            }
        }
    }
}
