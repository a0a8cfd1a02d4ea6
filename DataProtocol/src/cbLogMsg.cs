namespace DataProtocol
{
    /// <summary>
    /// Receives the log messages of a CLogger.
    /// </summary>
    public delegate void cbLogMsg(string msg);
}
