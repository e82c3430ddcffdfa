/*
 * Contract for asking whether a database view of a given name exists.
 */
namespace Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket.CheckViewExistence
{
    internal interface IViewExistenceChecker
    {
        bool IsViewExists(string viewName);
    }
}
