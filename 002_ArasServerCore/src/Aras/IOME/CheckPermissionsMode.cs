namespace Aras.IOME
{
    /// <summary>
    /// Whether running a server method checks the caller's right to run it. NoCheck also
    /// covers every method the unchecked one calls in turn.
    /// </summary>
    internal enum CheckPermissionsMode
    {
        CheckOnEachLevel,
        NoCheck,
    }
}
