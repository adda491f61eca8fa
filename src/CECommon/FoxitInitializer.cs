namespace CECommon
{
    /// <summary>
    /// Initializes the Foxit library once per process.
    /// </summary>
    public static class FoxitInitializer
    {
        private static readonly object Sync = new object();
        private static bool _initialized;

        public static void InitializeEngine()
        {
            lock (Sync)
            {
                if (_initialized)
                    return;

                var error = foxit.common.Library.Initialize();
                if (error != foxit.common.ErrorCode.e_ErrSuccess)
                    throw new Exception("Foxit library initialization failed with error code " + error + ".");

                _initialized = true;
            }
        }
    }
}
