using System;
using System.IO;
using Xunit;

// The program keeps static state (cost visibility, the update service) and reads its folders from
// the environment, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VisionBomTool.Tests
{
    /// <summary>Points the per-user data folder and the update root at a new temporary folder.</summary>
    internal static class TestHome
    {
        public static string Fresh()
        {
            string home = Path.Combine(Path.GetTempPath(), "visionbom-tests", Guid.NewGuid().ToString("N"));
            // GetFolderPath answers "" for a folder that does not exist, so it is made first.
            Directory.CreateDirectory(Path.Combine(home, "data"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            Environment.SetEnvironmentVariable("VISIONBOM_HOME", Path.Combine(home, "update-root"));
            return home;
        }
    }
}
