using System;
using System.IO;
using Xunit;

// The host stand-in has one drawing and one command line per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices { sealed class ModuleInitializerAttribute : Attribute { } }

namespace MIVELIA.TKD.Tests
{
    /// <summary>
    /// Before any test, whichever class first loads the plug-in: its start-up update check reads a
    /// local address that fails (never the vendor's) and writes under this run's temp folder (never
    /// the user's own updates folder), which also takes the files tests write; removed at the end.
    /// </summary>
    static class TestRun
    {
        internal static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tkd-tests-" + Guid.NewGuid().ToString("N"))).FullName;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void PointUpdaterHere()
        {
            Environment.SetEnvironmentVariable("MIVELIA_UPDATES_ROOT", Dir);
            Environment.SetEnvironmentVariable(MIVELIA.Updater.MiveliaUpdater.ManifestVariable, new Uri(Path.Combine(Dir, "none.json")).AbsoluteUri);
        }

        static TestRun() { AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Dir, true); } catch { } }; }
    }
}
