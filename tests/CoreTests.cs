using System.Collections.Generic;
using System.IO;
using Xunit;
using ZeroDrag.Core;

namespace ZeroDrag.Tests
{
    public class CoreTests
    {
        [Fact]
        public void JsonFile_saves_and_loads_a_potato_backup_and_loads_a_missing_or_broken_file_as_new()
        {
            var b = new PotatoBackup { Level = 2, CreatedProfile = true, ProfileName = "p" };
            b.NvOriginal["00738E8F"] = -1;
            b.GameOriginal["hbao_setting"] = "2";
            JsonFile.Save("test-potato.json", b);
            PotatoBackup back = JsonFile.Load<PotatoBackup>("test-potato.json");
            Assert.Equal(2, back.Level);
            Assert.True(back.CreatedProfile);
            Assert.Equal(-1L, back.NvOriginal["00738E8F"]);
            Assert.Equal("2", back.GameOriginal["hbao_setting"]);

            File.WriteAllText(Path.Combine(Paths.Folder, "test-potato.json"), "{ not json");
            Assert.Equal(0, JsonFile.Load<PotatoBackup>("test-potato.json").Level);
            File.Delete(Path.Combine(Paths.Folder, "test-potato.json"));
            Assert.Empty(JsonFile.Load<PotatoBackup>("test-potato.json").NvOriginal);
        }

        [Fact]
        public void Shell_returns_code_and_output_and_stops_at_its_timeout()
        {
            Shell.Result r = Shell.Run("sh", "-c \"echo out; echo err >&2; exit 3\"", 10000);
            Assert.Equal(3, r.Code);
            Assert.False(r.Ok);
            Assert.Contains("out", r.Output);
            Assert.Contains("err", r.Output);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            Shell.Result slow = Shell.Run("sleep", "30", 500);
            Assert.False(slow.Ok);
            Assert.True(sw.ElapsedMilliseconds < 10000);
        }
    }
}
