/*
 * Loads the FREngine engine once per process behind a static RedactionEngineLoader, licenses it,
 * and tears it down on request. InitializeEngine creates the loader and calls SetLicense, retrying
 * on failures and finally throwing RestartRequiredException. The EngineLoader getter triggers that
 * load lazily. UnloadEngine disposes the loader and forces a garbage collection, and RestartEngine
 * runs unload then load while keeping the installation folder. IsEngineRestartRequired and
 * FormatExceptionDetails walk an exception's InnerException chain, one to decide whether a restart
 * is needed and the other to render the chain as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CECommon;
using CECommon.Exceptions;
using FREngine;

namespace CEActRedaction.Engines
{
    /// <summary>
    /// Loader for ABBYY engine and license. This class is Static as it has a Singleton FREngine inside.
    /// To reload the engine, first call UnloadEngine() before calling InitializeEngine().
    /// </summary>
    internal static class RedactionAbbyyEngine
    {
        private static RedactionEngineLoader _engineLoader = null;

        /// <summary>
        /// Engine loader to access the FREngine safely. Will initialize engine when called and not yet initialized.
        /// </summary>
        public static RedactionEngineLoader EngineLoader
        {
            get
            {
                // The first read at startup or after UnloadEngine builds and licenses a new engine
                // with the default folder, and any exception from that reaches the caller.
                if (_engineLoader == null)
                    InitializeEngine();

                return _engineLoader;
            }
            private set
            {
                _engineLoader = value;
            }
        }

        /// <summary>
        /// Load the engine. Perform now to avoid delays in first usage.
        /// </summary>
        /// <param name="folder">Optional ABBYY installation folder.</param>
        public static void InitializeEngine(string folder = null)
        {
            // An engine already in place is kept, so the folder argument only takes effect after
            // UnloadEngine has cleared the field.
            if (_engineLoader != null)
                return;

            int retryCount = 0;
            // Other failures are counted by the post-increment below: the first sees 0 < 2 and
            // retries, the second sees 1 < 2 and retries, the third sees 2 < 2 and throws, giving
            // three attempts.
            while (retryCount < 3)
            {
                try
                {
                    _engineLoader = new RedactionEngineLoader(folder);

                    // TreeViewer always uses the fixed key; other assemblies prefer the designer
                    // key and fall back to the fixed key when it is blank.
                    if (Global.ExecutingAssembly == ExecutingAssembly.TreeViewer)
                        SetLicense(Global.AbbyyLicenseKeyFixed);
                    else if (!string.IsNullOrWhiteSpace(Global.AbbyyLicenseKeyDesigner))
                        SetLicense(Global.AbbyyLicenseKeyDesigner);
                    else
                        SetLicense(Global.AbbyyLicenseKeyFixed);
                }
                catch (Exception exc)
                {
                    // A no-free-licenses message waits half a second and tries again without
                    // advancing retryCount.
                    if (exc.Message.Contains("There are no free licenses"))
                    {
                        System.Threading.Thread.Sleep(500);
                        continue;
                    }
                    else if (retryCount++ < 2)
                    {
                        UnloadEngine();
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        continue;
                    }
                    else
                    {
                        // Unloaded so that a later call loads and licenses again instead of
                        // finding this engine in place.
                        UnloadEngine();
                        throw new RestartRequiredException(exc.Message);
                    }
                }

                break;
            }
        }

        /// <summary>
        /// Unload the ABBYY engine.
        /// </summary>
        public static void UnloadEngine()
        {
            var current = _engineLoader;
            if (current == null)
                return;
            // Cleared before Dispose, so a throwing Dispose still leaves no disposed loader in the
            // field; the local keeps the instance to dispose.
            EngineLoader = null;
            try
            {
                current.Dispose();
            }
            finally
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        internal static void RestartEngine()
        {
            // Read before UnloadEngine nulls the field; with no engine loaded it is null and the
            // reload uses the default folder.
            string? folder = _engineLoader?.CurrentAbbyyFolder;
            UnloadEngine();
            InitializeEngine(folder);
        }

        internal static bool IsEngineRestartRequired(Exception exception)
        {
            // Materialized once, because the licensing check scans the chain twice and the loop
            // below scans it again.
            List<Exception> exceptions = GetExceptionChain(exception).ToList();
            if (IsLicensingServiceCommunicationFault(exceptions))
                return true;

            foreach (Exception currentException in exceptions)
            {
                // HResult is a signed int; the unchecked cast reinterprets its bits so it can be
                // compared with the unsigned hex literals.
                uint hresult = unchecked((uint)currentException.HResult);
                if (hresult == 0x80070006u
                    || hresult == 0x800706BAu
                    || hresult == 0x80010105u
                    || currentException is OutOfMemoryException)
                {
                    return true;
                }
            }

            return false;
        }

        internal static string FormatExceptionDetails(Exception exception)
        {
            // Entries run outermost first, joined by " --> "; the X8 format prints the unsigned
            // bits as eight uppercase hex digits, so a negative HResult shows no minus sign.
            return string.Join(" --> ", GetExceptionChain(exception)
                .Select(currentException => $"ExceptionType={currentException.GetType().FullName}; "
                                            + $"HRESULT=0x{unchecked((uint)currentException.HResult):X8}; "
                                            + $"Message={currentException.Message}"));
        }

        /// <summary>
        /// Support project id for ABBYY (offline) license.
        /// </summary>
        internal static string GetCustomerProjectId()
        {
            return "YOUR_ABBYY_PROJECT_ID";
        }

        private static void SetLicense(string serial)
        {
            if (string.IsNullOrWhiteSpace(serial))
                return;

            // A serial not found among the available licenses throws, and inside InitializeEngine
            // that counts as a failed attempt. A blank serial has already returned with no license
            // set and no error.
            ILicense? license = EngineLoader.Engine.GetAvailableLicenses(GetCustomerProjectId(), "0").Find(serial);
            if (license == null)
                throw new Exception("ABBYY license '" + serial + "' is not valid");

            _engineLoader.Engine.SetCurrentLicense(license, false);
            Global.AbbyyLicenseKeyActive = license.SerialNumber;
        }

        private static IEnumerable<Exception> GetExceptionChain(Exception exception)
        {
            Exception? currentException = exception;
            while (currentException != null)
            {
                yield return currentException;
                currentException = currentException.InnerException;
            }
        }

        private static bool IsLicensingServiceCommunicationFault(IReadOnlyCollection<Exception> exceptionChain)
        {
            // Both tests ignore case and treat a null message as no match. The service name and
            // the failure text may sit in different exceptions of the chain, but both must appear.
            bool hasLicensingServiceContext = exceptionChain.Any(exception =>
                exception.Message?.Contains("ABBYY Product Licensing Service",
                    StringComparison.OrdinalIgnoreCase) == true);
            if (!hasLicensingServiceContext)
                return false;

            return exceptionChain.Any(exception =>
                (exception.Message?.Contains("The handle is invalid",
                    StringComparison.OrdinalIgnoreCase) ?? false)
                || (exception.Message?.Contains("The RPC server is unavailable",
                    StringComparison.OrdinalIgnoreCase) ?? false));
        }
    }
}
