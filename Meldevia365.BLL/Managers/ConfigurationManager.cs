/*
 * Loads the XML file named by the MeldeviaConfigurationFile app setting, relative to the program's
 * base directory, and keeps the last document loaded. With useCache true the file is read only on
 * the first call. With false it is always reread, and the fresh copy replaces the cached one for
 * later calls.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace Meldevia365.BLL.Managers
{
    public interface IConfigurationManager
    {
        XDocument GetMeldeviaConfiguration(bool useCache);
    }

    public class ConfigurationManager : IConfigurationManager
    {
        private readonly IAppSettingsManager _appSettingsManager;
        private XDocument _configuration;

        public ConfigurationManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public XDocument GetMeldeviaConfiguration(bool useCache)
        {
            if (!useCache || _configuration == null)
            {
                _configuration = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _appSettingsManager.GetAppSetting("MeldeviaConfigurationFile")));
            }
            return _configuration;
        }
    }
}
