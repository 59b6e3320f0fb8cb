/*
 * Creates a unique scratch directory for each caller under the system temp folder.
 */
namespace TF6420DBSrv.Tests
{
    internal static class TestPaths
    {
        public static string NewTempDir()
        {
            // "N" formats the GUID as 32 hex digits without hyphens.
            string dir = Path.Combine(Path.GetTempPath(), "tcdbsrv-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
