namespace CECommon.Exceptions
{
    /// <summary>
    /// Thrown when an engine cannot be loaded and only a restart of the process can recover.
    /// </summary>
    public class RestartRequiredException : Exception
    {
        public RestartRequiredException(string message)
            : base(message)
        {
        }
    }
}
