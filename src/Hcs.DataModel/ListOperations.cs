namespace torneTec.HostCoreServer.ListOperations
{
    /// <summary>
    /// An operation on an element of a list that returns a result.
    /// </summary>
    public delegate TResult Func<T, TResult>(T arg);

    /// <summary>
    /// An operation on an element of a list.
    /// </summary>
    public delegate void Action<T>(T arg);
}
