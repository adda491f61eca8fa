namespace CECommon
{
    public enum ProgressTypes
    {
        History,
        Statistic,
        Error
    }

    public class ProgressMessage
    {
        public ProgressMessage(string message, int processId, ProgressTypes type)
        {
            Message = message;
            ProcessId = processId;
            Type = type;
        }

        public string Message { get; }

        public int ProcessId { get; }

        public ProgressTypes Type { get; }
    }
}
