namespace Aras.Server.Core
{
    /// <summary>
    /// What to do with a property's bit in a bitwise xProperties column: leave it, set it or clear it.
    /// </summary>
    internal enum BitwiseColumnOperation
    {
        None = 0,
        SetBit = 1,
        RemoveBit = 2
    }
}
