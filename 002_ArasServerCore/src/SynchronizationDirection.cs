namespace Aras.Server.Core
{
    /// <summary>
    /// Direction in which data is synchronized between an item and a document.
    /// </summary>
    internal enum SynchronizationDirection
    {
        /// <summary>
        /// Information should be synchronized from item to document
        /// </summary>
        FromItem,
        /// <summary>
        /// Information should be synchronized from document to item
        /// </summary>
        FromDocument,
        /// <summary>
        /// Information should be synchronized both from item to document
        /// and from document to item 
        /// </summary>
        TwoWay
    }
}
