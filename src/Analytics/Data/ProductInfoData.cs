namespace GALRALIX.CADCAM.Setup.Analytics.Data
{
    /// <summary>
    /// The launcher and product details of the startup record. The properties are read-only, so
    /// the record serialises exactly what App passed in.
    /// </summary>
    public class ProductInfoData
    {
        public string LauncherLocation { get; }
        public string LauncherVersion { get; }
        public string ProductFullName { get; }
        public string ProductVersion { get; }
        public string CommandLine { get; }

        public ProductInfoData(string launcherLocation, string launcherVersion, string productFullName, string productVersion, string commandLine)
        {
            LauncherLocation = launcherLocation;
            LauncherVersion = launcherVersion;
            ProductFullName = productFullName;
            ProductVersion = productVersion;
            CommandLine = commandLine;
        }
    }
}
