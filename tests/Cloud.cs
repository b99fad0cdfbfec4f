using CloudServer;
using LanvaRix.CAD.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanvaRix.Tests
{
    /// <summary>
    /// Starts the cloud service replacement on 127.0.0.1 and a free port before any test, and points the
    /// plug-in's settings and cache folder at this machine.
    /// </summary>
    internal static class Cloud
    {
        public static Store Store;
        public static string Url;

        [ModuleInitializer]
        internal static void Start()
        {
            var app = CloudServerApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
            app.StartAsync().GetAwaiter().GetResult();
            Url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            Store = app.Services.GetRequiredService<Store>();
            Environment.SetEnvironmentVariable("LANVARIX_EMART_URL", Url);
            Environment.SetEnvironmentVariable("LANVARIX_SAAS_URL", Url);
            Environment.SetEnvironmentVariable("LANVARIX_API_URL", Url + "/api");
            Environment.SetEnvironmentVariable("LANVARIX_WS_URL", Url.Replace("http", "ws") + "/ws");
            // The plug-in joins its folders with backslashes, which are plain name characters here: they all
            // land beside the config folder, in a folder of the tests' own.
            var home = Path.Combine(Path.GetTempPath(), "lanvarix-tests-" + Guid.NewGuid().ToString("N"), "config");
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        }

        /// <summary>A signed-in user of a new, empty organisation.</summary>
        public static Organisation SignIn()
        {
            var code = "ORG" + Guid.NewGuid().ToString("N");
            UserManager.Default.CurrentUser = new User { UID = "U00001001", TeamCode = code, IsLogining = true };
            return Store.Org(code);
        }
    }
}
