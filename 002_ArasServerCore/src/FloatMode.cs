namespace Aras.Server.Core
{
    /// <summary>
    /// How a float condition is used: AML and SQL select the items to float, Reverse selects every
    /// row that the AML condition would not.
    /// </summary>
    internal enum FloatMode
    {
        AML,
        SQL,
        Reverse
    }
}
