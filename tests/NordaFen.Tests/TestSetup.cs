using System;
using System.IO;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using NordaFen.Tests;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TestSetup))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NordaFen.Tests
{
    /// <summary>
    /// The program's own App (its styles and resources) on Avalonia's headless platform, with the
    /// user's application-data folder moved to a fresh temporary one.
    /// </summary>
    public static class TestSetup
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "nordafen-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
