/*
 * Checks how Json.Result builds replies and how Log rotates its file.
 */
using System.IO;
using SybeMex.Launcher;
using SybeMex.Launcher.Infrastructure;
using Xunit;

namespace Launcher.Tests
{
    [Collection("launcher")]
    public class RulesTests
    {
        [Fact]
        public void ResultLiftsDataAndLetsErrorAndMessageWin()
        {
            // Null properties are dropped, names become camelCase, and the data's fields sit
            // beside ok.
            Assert.Equal("{\"ok\":true,\"filePath\":\"a\"}", Json.Result(true, new { FilePath = "a", Skipped = (string)null }));
            Assert.Equal("{\"ok\":false,\"logged\":false,\"error\":\"auth_failed\",\"message\":\"Нет\"}",
                Json.Result(false, new { logged = false, error = "x" }, "auth_failed", "Нет"));
            // An array is not merged; only ok remains.
            Assert.Equal("{\"ok\":true}", Json.Result(true, new[] { 1, 2 }));
            Assert.Equal(Newtonsoft.Json.Linq.JTokenType.Null, Json.Parse("  ").Type);
        }

        [Fact]
        public void LogPastTwoMebibytesStartsAgainBesideAnOldCopy()
        {
            string log = Path.Combine(SettingsStore.DataDirectory, "launcher.log");
            Log.Info("first");
            // Padding the log past 2 MiB makes the next write move it to launcher.log.old and
            // start a new file without the earlier entry.
            File.AppendAllText(log, new string('x', 2 * 1024 * 1024 + 1));
            Log.Error("after rotation", new IOException("disk"));
            Assert.True(new FileInfo(log + ".old").Length > 2 * 1024 * 1024);
            var text = File.ReadAllText(log);
            Assert.Contains(" ERROR after rotation" + System.Environment.NewLine + "System.IO.IOException: disk", text);
            Assert.DoesNotContain("first", text);
        }
    }
}
