/*
 * Reads the application's config file. A missing app setting comes back as null, while a missing
 * connection string throws ConfigurationErrorsException naming it. Other managers read their
 * settings through the interface.
 */
using System.Configuration;

namespace Meldevia365.BLL.Managers
{
    public interface IAppSettingsManager
    {
        string GetAppSetting(string name);
        string GetConnectionString(string name);
    }

    public class AppSettingsManager : IAppSettingsManager
    {
        public string GetAppSetting(string name)
        {
            return System.Configuration.ConfigurationManager.AppSettings[name];
        }

        public string GetConnectionString(string name)
        {
            return System.Configuration.ConfigurationManager.ConnectionStrings[name]?.ConnectionString
                ?? throw new ConfigurationErrorsException($"The connection string '{name}' is missing");
        }
    }
}
