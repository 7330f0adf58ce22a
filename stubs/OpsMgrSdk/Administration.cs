// Stand-in for the Operations Manager SDK's administration settings, written from its callers in
// this project: the default values are attributes of the store's root element.
namespace Microsoft.EnterpriseManagement.Administration
{
    public class ManagementGroupAdministration
    {
        readonly Store store;

        internal ManagementGroupAdministration(Store store)
        {
            this.store = store;
        }

        public Settings Settings
        {
            get { return new Settings(store); }
        }
    }

    public class Settings
    {
        readonly Store store;

        internal Settings(Store store)
        {
            this.store = store;
        }

        /// <summary>The value stored for the setting, or an empty string when it has none.</summary>
        public string GetDefaultValue(string setting)
        {
            return store.Load().DocumentElement.GetAttribute(setting);
        }

        public static class NotificationServer
        {
            public static class WebAddresses
            {
                public const string WebConsole = "WebConsole";
            }
        }
    }
}
