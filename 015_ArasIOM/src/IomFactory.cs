namespace Aras.IOM
{
    /// <summary>
    /// Makes the item object model's objects for a connection.
    /// </summary>
    public static class IomFactory
    {
        public static Innovator CreateInnovator(IServerConnection serverConnection)
        {
            return new Innovator(serverConnection);
        }
    }
}
