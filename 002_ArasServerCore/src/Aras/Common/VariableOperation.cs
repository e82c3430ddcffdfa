namespace Aras.Common
{
    /// <summary>
    /// What a distributed synchronizer does with the database variable that holds a shared value.
    /// </summary>
    internal enum VariableOperation
    {
        UseExisting,
        Update,
        Create
    }
}
