/*
 * Checks the static engine lifecycle of RedactionAbbyyEngine: one shared loader that later
 * InitializeEngine calls keep, a restart that replaces it, refused licence settings, and the rule
 * for when a caught exception needs a restart. The loader and the Global settings are static, so
 * the constructor and Dispose unload the engine and reset what the tests change. The tests expect
 * one entry from Private.ChildProcesses while an engine is loaded and none otherwise.
 */
using System.Runtime.InteropServices;
using CEActRedaction.Engines;
using CECommon;
using CECommon.Exceptions;
using Xunit;

namespace CEActRedaction.Tests
{
    public class AbbyyEngineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this unload runs before each one.
        /// </summary>
        public AbbyyEngineTests() => RedactionAbbyyEngine.UnloadEngine();

        [Fact]
        public void EngineLoadsOnceAndRestartKeepsTheFolder()
        {
            RedactionAbbyyEngine.InitializeEngine("/opt/abbyy");
            var loader = RedactionAbbyyEngine.EngineLoader;
            // The second call, with another folder, keeps the loaded engine and ignores "/other".
            RedactionAbbyyEngine.InitializeEngine("/other");

            Assert.Same(loader, RedactionAbbyyEngine.EngineLoader);
            Assert.NotNull(loader.Engine);
            Assert.Single(Private.ChildProcesses());

            // The restart builds a new loader but keeps the first folder, still with one child
            // process.
            RedactionAbbyyEngine.RestartEngine();

            Assert.NotSame(loader, RedactionAbbyyEngine.EngineLoader);
            Assert.Equal("/opt/abbyy", RedactionAbbyyEngine.EngineLoader.CurrentAbbyyFolder);
            Assert.Single(Private.ChildProcesses());
            RedactionAbbyyEngine.UnloadEngine();
            Assert.Empty(Private.ChildProcesses());
        }

        [Fact]
        public void ConfiguredSerialIsRefusedAndLeavesNoEngineLoaded()
        {
            Global.AbbyyLicenseKeyFixed = "SERIAL-NOT-AVAILABLE";

            // A fixed licence key is refused before any worker remains; a retry fails the same
            // way, and no key becomes active.
            var exception = Assert.Throws<RestartRequiredException>(() => RedactionAbbyyEngine.InitializeEngine());

            Assert.Equal("ABBYY license 'SERIAL-NOT-AVAILABLE' is not valid", exception.Message);
            Assert.Empty(Private.ChildProcesses());
            Assert.Throws<RestartRequiredException>(() => RedactionAbbyyEngine.InitializeEngine());
            Assert.Equal(string.Empty, Global.AbbyyLicenseKeyActive);
        }

        [Fact]
        public void OnlineLicenceServerIsRefusedAndTheWorkerStopped()
        {
            Global.AbbyyLicenseOnlinePath = "licence-server:4040";

            Assert.Throws<RestartRequiredException>(() => RedactionAbbyyEngine.InitializeEngine());
            Assert.Empty(Private.ChildProcesses());
        }

        [Fact]
        public void FolderComesFromCallerThenDesignerOutsideActivity02ThenSetting()
        {
            Global.AbbyyFolder = "/abbyy";
            Global.AbbyyFolderDesigner = "/designer";

            // Under the default Activity02, a null caller folder uses AbbyyFolder even though a
            // designer folder is set. Under TreeViewer, a blank caller folder uses the designer
            // folder, and a real caller folder wins.
            using (var loader = new RedactionEngineLoader(null))
                Assert.Equal("/abbyy", loader.CurrentAbbyyFolder);
            Global.ExecutingAssembly = ExecutingAssembly.TreeViewer;
            using (var loader = new RedactionEngineLoader(" "))
                Assert.Equal("/designer", loader.CurrentAbbyyFolder);
            using (var loader = new RedactionEngineLoader("/caller"))
                Assert.Equal("/caller", loader.CurrentAbbyyFolder);
            Assert.Empty(Private.ChildProcesses());
        }

        [Fact]
        public void RestartIsRequiredForEngineFaultsAnywhereInTheChain()
        {
            var rpc = new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));
            var licensing = new Exception("ABBYY Product Licensing Service failed", new Exception("The handle is invalid."));

            // Inner exceptions are searched, so the nested RPC and out-of-memory faults count. The
            // licensing message counts together with its inner exception, but the handle error on
            // its own does not.
            Assert.True(RedactionAbbyyEngine.IsEngineRestartRequired(new Exception("outer", rpc)));
            Assert.True(RedactionAbbyyEngine.IsEngineRestartRequired(new Exception("outer", new OutOfMemoryException())));
            Assert.True(RedactionAbbyyEngine.IsEngineRestartRequired(licensing));
            Assert.False(RedactionAbbyyEngine.IsEngineRestartRequired(new Exception("The handle is invalid.")));
            Assert.False(RedactionAbbyyEngine.IsEngineRestartRequired(new InvalidOperationException("No pages")));
            // Each exception from outer to inner is shown as type, hex HRESULT and message, joined
            // by " --> ".
            Assert.Equal(
                "ExceptionType=System.Exception; HRESULT=0x80131500; Message=outer --> " +
                "ExceptionType=System.Runtime.InteropServices.COMException; HRESULT=0x800706BA; Message=The RPC server is unavailable.",
                RedactionAbbyyEngine.FormatExceptionDetails(new Exception("outer", rpc)));
        }

        public void Dispose()
        {
            RedactionAbbyyEngine.UnloadEngine();
            Global.AbbyyLicenseKeyFixed = string.Empty;
            Global.AbbyyLicenseOnlinePath = string.Empty;
            Global.AbbyyFolder = string.Empty;
            Global.AbbyyFolderDesigner = string.Empty;
            Global.ExecutingAssembly = ExecutingAssembly.Activity02;
        }
    }
}
