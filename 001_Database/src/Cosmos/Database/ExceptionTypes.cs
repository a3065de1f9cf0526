namespace Cosmos.Database
{
    /// <summary>
    /// Where a MyDbCommand failure came from.
    /// </summary>
    public enum ExceptionTypes
    {
        Provider,
        Database,
        Other
    }
}
