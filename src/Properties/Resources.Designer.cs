using System.Globalization;
using System.Resources;

namespace TalkMail.Properties
{
    /// <summary>
    /// The strings in Resources.resx, by name.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("TalkMail.Properties.Resources", typeof(Resources).Assembly);
                }

                return resourceMan;
            }
        }

        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string ContactURL
        {
            get { return ResourceManager.GetString("ContactURL", resourceCulture); }
        }

        internal static string EmailBody
        {
            get { return ResourceManager.GetString("EmailBody", resourceCulture); }
        }

        internal static string EmailBodyDefaultCreate
        {
            get { return ResourceManager.GetString("EmailBodyDefaultCreate", resourceCulture); }
        }

        internal static string EmailFooter
        {
            get { return ResourceManager.GetString("EmailFooter", resourceCulture); }
        }

        internal static string EmailHeader
        {
            get { return ResourceManager.GetString("EmailHeader", resourceCulture); }
        }

        internal static string HelpURL
        {
            get { return ResourceManager.GetString("HelpURL", resourceCulture); }
        }

        internal static string SettingsHelpURL
        {
            get { return ResourceManager.GetString("SettingsHelpURL", resourceCulture); }
        }
    }
}
