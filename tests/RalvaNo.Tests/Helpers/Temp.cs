using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

// Mono makes the user's ProtectedData key pair on the first Protect; test classes run in
// parallel would make it at once and can leave it broken, so they run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RalvaNo.Tests.Helpers
{
    public static class Temp
    {
        /// <summary>A new empty folder under the system's temporary folder.</summary>
        public static string Folder()
        {
            string path = Path.Combine(Path.GetTempPath(), "ralvano-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Waits up to ten seconds for what a fire-and-forget call does.</summary>
        public static async Task Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
            Xunit.Assert.True(condition());
        }
    }
}
