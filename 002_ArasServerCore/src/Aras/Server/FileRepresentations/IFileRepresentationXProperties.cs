/*
 * Manages xProperties for file representation Items. It filters them against a representation
 * type, resolves characteristic info by id or by Item, and defines or undefines an xProperty from
 * that info.
 */
using Aras.IOM;
using Aras.Server.Core;

namespace Aras.Server.FileRepresentations
{
    internal interface IFileRepresentationXProperties
    {
        void FilterXProperties(Item representationItem, FileRepresentationTypeInfo representationType);
        CharacteristicInfo GetCharacteristicInfo(string characteristicId);
        CharacteristicInfo GetCharacteristicInfo(Item characteristicItem);
        void DefineXProperty(CharacteristicInfo characteristicInfo);
        void UndefineXProperty(CharacteristicInfo characteristicInfo);
    }
}
