/*
 * Starts an ABBYY FineReader Engine in an out-of-process COM host and keeps the host's Process so
 * it can be stopped later. Disposal and failed construction follow the same teardown order: drop
 * the engine reference and force garbage collection so unreachable COM wrappers are finalized,
 * call ExplicitlyUnload while ignoring its errors, then wait for the host to exit or kill it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CECommon;
using FREngine;

namespace CEActRedaction.Engines
{
    internal sealed class RedactionEngineLoader : IDisposable
    {
        private IEngineLoader? _engineLoader;
        private IEngine? _engine;
        private Process? _process;

        public RedactionEngineLoader(string folder)
        {
            CurrentAbbyyFolder = GetConfiguredAbbyyFolder(folder);
            try
            {
                _engineLoader = new OutprocLoaderClass();
                IHostProcessControl controller = (IHostProcessControl)_engineLoader;
                controller.SetClientProcessId(Process.GetCurrentProcess().Id);
                // Captured before InitializeEngine, so if initialization throws,
                // CleanupAfterFailedLoad can still stop the host process.
                _process = Process.GetProcessById(controller.ProcessId);
                _engine = _engineLoader.InitializeEngine(
                    RedactionAbbyyEngine.GetCustomerProjectId(),
                    Global.AbbyyLicenseOnlinePath ?? string.Empty,
                    Global.AbbyyLicenseOnlinePassword ?? string.Empty,
                    string.Empty,
                    string.Empty,
                    false);
            }
            catch (COMException exception) when (exception.ErrorCode == unchecked((int)0x80070005))
            {
                // Runs the teardown before rethrowing so a half-started host process is not left
                // running. The new exception adds DCOM guidance and keeps the original as its
                // inner exception.
                CleanupAfterFailedLoad();
                throw new Exception(
                    "Launch permission for the ABBYY outproc work-process COM object is not granted. " +
                    "Use DCOMCNFG to change security settings for the object. (" + exception.Message + ")",
                    exception);
            }
            catch
            {
                CleanupAfterFailedLoad();
                throw;
            }
        }

        public string CurrentAbbyyFolder { get; }

        public IEngine? Engine => _engine;

        public void Dispose()
        {
            // FREngine callers must release all COM objects reachable from Engine. Otherwise
            // ABBYY's outproc work process can hang or crash during explicit unload.
            _engine = null;
            // Collecting and waiting for finalizers releases only COM wrappers that are no longer
            // referenced, so any that callers still hold stay alive.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            try
            {
                if (_engineLoader != null)
                {
                    try
                    {
                        _engineLoader.ExplicitlyUnload();
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Cleared in finally even if unload threw, so a second Dispose skips
                        // unloading. StopWorkProcess then returns early because _process is
                        // already null.
                        _engineLoader = null;
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }
            }
            finally
            {
                StopWorkProcess();
            }
        }

        /// <summary>
        /// A non-blank argument always wins. Otherwise, when running as Activity02, the designer
        /// folder is ignored and Global.AbbyyFolder is used; any other assembly uses a non-blank
        /// AbbyyFolderDesigner.
        /// </summary>
        private static string GetConfiguredAbbyyFolder(string folderAbbyy)
        {
            string folder = Global.AbbyyFolder;
            if (Global.ExecutingAssembly != ExecutingAssembly.Activity02
                && !String.IsNullOrWhiteSpace(Global.AbbyyFolderDesigner))
            {
                folder = Global.AbbyyFolderDesigner;
            }

            if (!String.IsNullOrWhiteSpace(folderAbbyy))
            {
                folder = folderAbbyy;
            }

            return folder;
        }

        private void CleanupAfterFailedLoad()
        {
            _engine = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();

            try
            {
                _engineLoader?.ExplicitlyUnload();
            }
            catch
            {
            }
            finally
            {
                _engineLoader = null;
                StopWorkProcess();
            }
        }

        /// <summary>
        /// The field is cleared before waiting, so repeat calls do nothing. The host gets 5000 ms
        /// to exit after unload and is then killed; errors are ignored, and the handle is disposed
        /// in every case.
        /// </summary>
        private void StopWorkProcess()
        {
            Process? process = _process;
            if (process == null)
            {
                return;
            }

            _process = null;
            try
            {
                if (!process.WaitForExit(5000))
                {
                    process.Kill();
                }
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }
    }
}
