/*
 * Answers as a bool whether a view with the given name exists.
 */
namespace Aras.Server.Core.GetItem.QueryDataInfo.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket.PolySource
{
    internal interface IViewExistenceChecker
    {
        bool IsViewExists(string viewName);
    }
}
