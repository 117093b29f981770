using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Meldevia365.BLL.Managers;
using Microsoft365;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared here so the compiler honours [ModuleInitializer] where the framework does not
    /// define the attribute. It is matched by name and namespace.
    /// </summary>
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Meldevia365.Tests
{
    internal static class TestAppDomain
    {
        // Under xunit's AppDomain on Mono, System.Web's first look for its HttpEncoder swaps in a configuration
        // system that no longer reads the test's App.config: give it its encoder before any test runs
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
        }
    }

    // The test's App.config and the Microsoft 365 stand-in (a page a user, so that every list of two is paged), with settings and connection strings ("ConnectionString:NAME") that a test sets or removes (null)
    public class TestSettings : IAppSettingsManager
    {
        static TestSettings()
        {
            // The static constructor runs once, so every test in the AppDomain shares the one
            // server on this fixed port.
            new Microsoft365Server("http://127.0.0.1:5871/", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tenant.json")) { PageSize = 1 };
        }

        private readonly AppSettingsManager _appSettingsManager = new AppSettingsManager();
        public Dictionary<string, string> Overrides { get; } = new Dictionary<string, string>();

        public string GetAppSetting(string name)
        {
            // An override wins even when its value is null, so a null setting hides the App.config
            // value.
            return Overrides.TryGetValue(name, out string value) ? value : _appSettingsManager.GetAppSetting(name);
        }

        public string GetConnectionString(string name)
        {
            if (!Overrides.TryGetValue("ConnectionString:" + name, out string value))
                return _appSettingsManager.GetConnectionString(name);
            // A connection string overridden with null is treated as removed and throws with its
            // name.
            return value ?? throw new ConfigurationErrorsException(name);
        }
    }

    public class TestLogger : ILogger
    {
        /// <summary>
        /// Lines keep messages in order. An exception's text follows its message after one space,
        /// so tests can match whole lines.
        /// </summary>
        public List<string> Lines { get; } = new List<string>();
        public void Info(string message) { Lines.Add(message); }
        public void Error(string message) { Lines.Add(message); }
        public void Error(string message, Exception exception) { Lines.Add(message + " " + exception); }
    }
}
