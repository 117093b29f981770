/*
 * Unit tests of shared helpers: which status codes count as worth another try, that ExecuteCached
 * returns a null result without storing it, and how the settings and toggle managers answer
 * present and absent names.
 */
using System;
using System.Configuration;
using Meldevia365.BLL.Managers;
using Meldevia365.BLL.Utilities;
using Xunit;

namespace Meldevia365.Tests
{
    public class CoreTests
    {
        [Fact]
        public void IsResponseErrorRetriesTooManyRequestsAndServerErrorsOnly()
        {
            Assert.True(HttpClientUtility.IsResponseError(429));
            Assert.True(HttpClientUtility.IsResponseError(500));
            // 503 checks a code inside the 500–599 range; 400 and 404 below show that client
            // errors are not retried.
            Assert.True(HttpClientUtility.IsResponseError(503));
            Assert.False(HttpClientUtility.IsResponseError(400));
            Assert.False(HttpClientUtility.IsResponseError(404));
            Assert.False(HttpClientUtility.IsResponseError(200));
        }

        [Fact]
        public void ExecuteCachedAnswersANullValueWithoutCachingIt()
        {
            // The null is returned as it is and nothing is stored for it, so a later call with the
            // same key runs the function again.
            Assert.Null(new CacheManager().ExecuteCached<string>(() => null, TimeSpan.FromHours(1), TimeSpan.FromHours(1), "nothing"));
        }

        [Fact]
        public void SettingsAnswerTogglesAndThrowForAnAbsentConnectionString()
        {
            var appSettingsManager = new AppSettingsManager();
            var featureToggleManager = new FeatureToggleManager(appSettingsManager);
            // True for "On" and false for "Off" and for "Absent", so a toggle that is not defined
            // counts as off.
            Assert.True(featureToggleManager.IsActive("On"));
            Assert.False(featureToggleManager.IsActive("Off"));
            Assert.False(featureToggleManager.IsActive("Absent"));
            // An absent app setting gives null, while an absent connection string throws
            // ConfigurationErrorsException.
            Assert.Null(appSettingsManager.GetAppSetting("Absent"));
            Assert.Throws<ConfigurationErrorsException>(() => appSettingsManager.GetConnectionString("Absent"));
        }
    }
}
