namespace CECommon
{
    public enum ExecutingAssembly
    {
        Activity02,
        TreeViewer
    }

    /// <summary>
    /// Process-wide settings that the host fills in. Every value is blank until the host sets it;
    /// no licence key is written here.
    /// </summary>
    public static class Global
    {
        public static string AbbyyFolder { get; set; } = string.Empty;

        public static string AbbyyFolderDesigner { get; set; } = string.Empty;

        public static string AbbyyLicenseOnlinePath { get; set; } = string.Empty;

        public static string AbbyyLicenseOnlinePassword { get; set; } = string.Empty;

        public static string AbbyyLicenseKeyFixed { get; set; } = string.Empty;

        public static string AbbyyLicenseKeyDesigner { get; set; } = string.Empty;

        public static string AbbyyLicenseKeyActive { get; set; } = string.Empty;

        public static ExecutingAssembly ExecutingAssembly { get; set; } = ExecutingAssembly.Activity02;
    }
}
