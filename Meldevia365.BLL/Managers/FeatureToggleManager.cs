/*
 * A toggle is on only when the app setting FeatureToggle:<name> parses as true, in any letter
 * case. A missing setting, an empty one or any other text counts as off.
 */
namespace Meldevia365.BLL.Managers
{
    public interface IFeatureToggleManager
    {
        bool IsActive(string name);
    }

    public class FeatureToggleManager : IFeatureToggleManager
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public FeatureToggleManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public bool IsActive(string name)
        {
            return bool.TryParse(_appSettingsManager.GetAppSetting("FeatureToggle:" + name), out bool isActive) && isActive;
        }
    }
}
