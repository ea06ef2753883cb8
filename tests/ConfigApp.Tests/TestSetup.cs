/*
 * Gives each test run its own empty database file before any test touches the data layer.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using ConfigApp.Utils;
using Xunit;

// The managers are singletons shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConfigApp.Tests
{
    internal static class TestSetup
    {
        [ModuleInitializer]
        internal static void PointDatabaseAtTemporaryFile()
        {
            // A new GUID folder per run keeps runs apart.
            DBUtil.DatabasePath = Path.Combine(Path.GetTempPath(), "ConfigApp.Tests-" + Guid.NewGuid().ToString("N"), "ConfigApp.db");
        }
    }
}
