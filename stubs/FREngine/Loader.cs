// Stand-in for ABBYY FineReader Engine (stubs/FREngine): the out-of-process loader. It starts a
// real worker process that ends on ExplicitlyUnload. No licence server can be had here: an online
// licence path is always refused, and no licence is ever available.
using System.Diagnostics;

namespace FREngine
{
    public interface IEngineLoader
    {
        IEngine InitializeEngine(string customerProjectId, string licensePath, string licensePassword,
            string dataFolder, string tempFolder, bool isSharedCPUCoresMode);

        void ExplicitlyUnload();
    }

    public interface IHostProcessControl
    {
        int ProcessId { get; }

        void SetClientProcessId(int processId);
    }

    public interface ILicense
    {
        string SerialNumber { get; }
    }

    public sealed class Licenses : List<ILicense>
    {
        public ILicense? Find(string serialNumber) => this.FirstOrDefault(p => p.SerialNumber == serialNumber);
    }

    public class OutprocLoaderClass : IEngineLoader, IHostProcessControl
    {
        // The worker reads its standard input until it is closed, so it lives exactly as long as
        // the loader keeps the pipe open, and ends with the client process too.
        private readonly Process _worker;
        private Engine? _engine;

        public OutprocLoaderClass()
        {
            _worker = Process.Start(new ProcessStartInfo("cat")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            }) ?? throw new InvalidOperationException("The engine work process could not be started.");
        }

        public int ProcessId => _worker.Id;

        public int ClientProcessId { get; private set; }

        public void SetClientProcessId(int processId) => ClientProcessId = processId;

        public IEngine InitializeEngine(string customerProjectId, string licensePath, string licensePassword,
            string dataFolder, string tempFolder, bool isSharedCPUCoresMode)
        {
            if (_worker.HasExited)
                throw new InvalidOperationException("The engine work process has ended.");

            if (!string.IsNullOrEmpty(licensePath))
                throw new InvalidOperationException("The online licence server '" + licensePath + "' cannot be reached; no licence was granted.");

            return _engine ??= new Engine();
        }

        public void ExplicitlyUnload()
        {
            _engine = null;
            if (!_worker.HasExited)
                _worker.StandardInput.Close();
        }
    }
}
