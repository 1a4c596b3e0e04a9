using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OnlineProfileManager.Tests
{
    public class DiagnosticsTests
    {
        static Dictionary<string, object> Run(string command)
        {
            string report = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "report.json");
            int code = Diagnostics.Run(new[] { command, "--report", report });
            var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(report));
            Assert.True(code == 0 && true.Equals(result["success"]), result.ContainsKey("error") ? (string)result["error"] : "");
            return result;
        }

        [Fact] public void WindowCheckPasses() { Assert.True(File.Exists((string)Run("--ui-check")["image"])); }

        [Fact] public void ClientCheckPasses() { Assert.NotNull(Run("--client-check")["client_launch"]); }
    }
}
