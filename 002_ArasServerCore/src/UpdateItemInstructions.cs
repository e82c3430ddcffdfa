using System;
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core
{
  /// <summary>
  /// Модель для параметров таблиц, которые пришли вместе с операцией апдейта,
  /// они содержат различные условия (нужно ли поддерживать Modified By, вызывать ли тригер перед или после события и т.п.)
  /// </summary>
  /// <summary>
  /// Model parameters of tables that came together with update operation,
  /// they contain various conditions (should we support modified by, call a trigger before or after the event, etc.)
  /// </summary>
  internal class UpdateItemInstructions
  {
    #region Properties

    /// <summary>
    /// Игнорировать или нет пермишен выдаваемого итема
    /// <para>Only for relationship rows</para>
    /// </summary>
    /// <summary>
    /// Ignore or not the permission of the issued item
    /// <para>Only for relationship rows</para>
    /// </summary>
    internal bool IgnorePermissions;

    /// <summary>
    /// Обновлять ли строки без блокировки
    /// </summary>
    /// <summary>
    /// Update a rows without locking or not
    /// </summary>
    internal bool AllowUpdateWithoutLock;

    /// <summary>
    /// Нужно или нет создавать вновь добавляемый DoVersion.
    /// Создаётся только для Item-ов.
    /// </summary>
    /// <summary>
    /// Whether to create a newly added DoVersion or not.
    /// It is created only for Items.
    /// </summary>
    internal bool AllowDoVersion = true;

    /// <summary>
    /// Нужно или нет вносить переупорядочивание отношений создаваемых при наследовании
    /// </summary>
    /// <summary>
    /// Whether or not make a reordering of relationships for inheritance
    /// </summary>
    internal bool FloatRelatedItemOnRelationship = true;

    /// <summary>
    /// Нужно или нет сбрасывать LifeCycleMap при смене класса
    /// </summary>
    /// <summary>
    /// Whether or not reset LifeCycleMap when changing classification.
    /// </summary>
    internal bool ResetLifeCycleMapForChangedClassification = true;

    /// <summary>
    /// Postpone* flags are set by the constructor that takes relationshipType and sourceTypeName;
    /// Rebuild* flags default to false.
    /// </summary>
    internal bool PostponeUniqueConstraintModification = false;
    internal bool RebuildUniqueConstraint = false;
    internal bool PostponeKeyedNameRebuilding = false;
    internal bool RebuildKeyedName = false;

    internal bool HandleReleaseAndEffectiveDate = true;

    /// <summary>
    /// Данные для обновления колонок безопасных строк
    /// </summary>
    /// <summary>
    /// Data to update secured columns
    /// </summary>
    internal SecuredStringData SecuredStringParams;

    internal struct SecuredStringData
    {
      internal string ParentItemTypeTableName;
      internal string PropertyName;
      internal bool NeedToAddSecuredStringColumnProtection;
      internal bool NeedToRemoveSecuredStringColumnProtection;
    }

    /// <summary>
    /// Функция переназначения значения свойства
    /// </summary>
    /// <summary>
    /// Function for reassignment for the value for the property
    /// </summary>
    internal Func<string, bool, UpdateGetDbCommandParameterArgs, Property<string>>
      OverrideValueForSpecialProperties;

    /// <summary>
    /// Метод для проверки возможности обновления обновляемой колонки.
    /// </summary>
    /// <summary>
    /// Method for checking if it is possible to update updated column.
    /// </summary>
    internal Func<string, bool> IsPropertyValueCanBeUpdated;

    /// <summary>
    /// Метод, вызываемый после обновления всех колонок в этом конкретной таблице
    /// </summary>
    /// <summary>
    /// Method called after updating all columns in this particular table
    /// </summary>
    internal Action<ItemTypeInfo, string[]> RunCustomOnAfterUpdateEventHandler;

    /// <summary>
    /// Метод, вызываемый перед обновлением всех колонок в этом конкретной таблице
    /// </summary>
    /// <summary>
    /// Method called before updating all columns in this particular table
    /// </summary>
    internal Action<ItemTypeInfo, XmlDocument, string, string[]> RunCustomOnBeforeUpdateEventHandler;

    /// <summary>
    /// Обновлять ли предыдущие поколения
    /// </summary>
    /// <summary>
    /// Update previous generations or not
    /// </summary>
    internal bool AllowUpdatePreviousGenerations;


    internal Dictionary<string, string> OldIdsNewIds;

    #endregion Properties

    /// <summary>
    /// Leaves every option at its field default.
    /// </summary>
    internal UpdateItemInstructions()
    {
    }

    /// <summary>
    /// Вносит поправку в атрибут складных свойств.
    /// Если это свойства типа ItemType, который находится в relationship property,
    /// тогда мы не пересчитываем Unique Constraint и Keyed Name.
    /// </summary>
    internal UpdateItemInstructions(string relationshipType, string sourceTypeName)
    {
      // True only for a Property relationship whose source is ItemType; in that case unique
      // constraint and keyed name rebuilding are postponed.
      var val = string.Equals(relationshipType, "Property", StringComparison.Ordinal) && string.Equals(sourceTypeName, "ItemType", StringComparison.Ordinal);
      //в отдельных случаях можно не пересчитыать Unique Constraint и Keyed Nam
      PostponeUniqueConstraintModification = val;
      //в отдельных случаях можно не пересчитыать Unique Constraint и Keyed Nam
      PostponeKeyedNameRebuilding = val;
    }
  }

  /// <summary>
  /// Holds the current database values of an item being updated.
  /// </summary>
  internal class UpdatedItemInfoFromDb
  {
    internal string id;
    internal string permission_id;
    internal string team_id;
    internal string owned_by_id;
    internal string managed_by_id;
    internal DoVersionAspectInfo doVersionAspect;
    internal string classification;
    internal string old_default_lcm_id;
    internal string locked_by_id;
    internal string current_state;
    internal bool set_is_released;

    /// <summary>
    /// Missing ids and strings become empty, except id, locked_by_id and lcm_id, which may stay
    /// null.
    /// </summary>
    public UpdatedItemInfoFromDb(IInnovatorDataSet rs)
    {
      id = rs.GetValue<string>("id");
      permission_id = rs.GetValue<string>("permission_id") ?? string.Empty;
      team_id = rs.GetValue<string>("team_id") ?? string.Empty;
      owned_by_id = rs.GetValue<string>("owned_by_id") ?? string.Empty;
      managed_by_id = rs.GetValue<string>("managed_by_id") ?? string.Empty;
      current_state = rs.GetValue<string>("current_state") ?? string.Empty;
      // set_is_released defaults to "0" when the column is missing, which makes the flag false.
      set_is_released = string.Equals(Conversions.ToString(rs["set_is_released", "0"]), "1", StringComparison.Ordinal);
      locked_by_id = rs.GetValue<string>("locked_by_id");
      old_default_lcm_id = rs.GetValue<string>("lcm_id");
      classification = rs.GetValue<string>("classification") ?? string.Empty;
    }

    internal abstract class DoVersionAspectInfo
    {
      protected DoVersionAspectInfo() { }
    }
  }

  /// <summary>
  /// Adds related_id and behavior to the item data for relationship rows; a missing behavior
  /// becomes empty.
  /// </summary>
  internal class UpdatableRelationshipInfo : UpdatedItemInfoFromDb
  {
    internal string behavior;
    internal string related_id;

    public UpdatableRelationshipInfo(IInnovatorDataSet rs) : base(rs)
    {

      related_id = rs.GetValue<string>("related_id");
      behavior = rs.GetValue<string>("behavior") ?? string.Empty;


    }
  }
}
