namespace DataProtocol.Communication
{
    /// <summary>
    /// Result of a communication or protocol call.
    /// </summary>
    public enum E_RESULT
    {
        OK,
        FALSE,
        TIMEOUT
    }
}
