namespace Renvenia.IntegrationPlugIn.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The plug-in's texts and icon from Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager s_resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (s_resourceManager == null)
                {
                    s_resourceManager = new ResourceManager("Renvenia.IntegrationPlugIn.Properties.Resources", typeof(Resources).Assembly);
                }
                return s_resourceManager;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string ExportCommand_Name
        {
            get { return ResourceManager.GetString("ExportCommand_Name", Culture); }
        }

        internal static string ExportCommand_Description
        {
            get { return ResourceManager.GetString("ExportCommand_Description", Culture); }
        }

        internal static System.Drawing.Icon ExportProjectarchive
        {
            get { return (System.Drawing.Icon)ResourceManager.GetObject("ExportProjectarchive", Culture); }
        }

        internal static string CanceledByUser
        {
            get { return ResourceManager.GetString("CanceledByUser", Culture); }
        }

        internal static string Error_ExportFailed
        {
            get { return ResourceManager.GetString("Error_ExportFailed", Culture); }
        }

        internal static string Searching
        {
            get { return ResourceManager.GetString("Searching", Culture); }
        }

        internal static string StoringReplacements
        {
            get { return ResourceManager.GetString("StoringReplacements", Culture); }
        }

        internal static string EntireProject
        {
            get { return ResourceManager.GetString("EntireProject", Culture); }
        }
    }
}
