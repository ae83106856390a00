/*
 * Exercises the copyARX executable end to end by writing JSON configs, launching it as a child
 * process and checking both its standard output and the files it copies. Each test gets a fresh
 * temporary tree with a source build folder holding MyPlug.arx and two empty output folders. Two
 * command forms are covered: the post-build form, whose config name is resolved beside the
 * executable, and the CMAKE form, which takes a config path.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace copyARX.Tests
{
    // Runs the built copyARX executable, which the project reference puts beside this assembly.
    public class CopyARXTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own temporary tree, which
        /// Dispose removes.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("copyARX").FullName;
        /// <summary>
        /// The post-build config must sit in the shared executable folder, so a unique name keeps
        /// tests from overwriting or reading each other's config.
        /// </summary>
        readonly string configName = "test-" + Guid.NewGuid().ToString("N") + ".json";

        public CopyARXTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "src", "x64", "Release"));
            File.WriteAllText(Path.Combine(dir, "src", "x64", "Release", "MyPlug.arx"), "new");
            Directory.CreateDirectory(Path.Combine(dir, "out", "plug"));
            Directory.CreateDirectory(Path.Combine(dir, "out", "other"));
        }

        public void Dispose()
        {
            // File.Delete does not throw when the file is absent, which covers the CMAKE tests
            // that never write this config.
            File.Delete(Path.Combine(AppContext.BaseDirectory, configName));
            Directory.Delete(dir, true);
        }

        static string Run(params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "copyARX.exe" : "copyARX"));
            start.RedirectStandardOutput = true;
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using (var process = Process.Start(start))
            {
                // Output is read to the end before waiting, because waiting first can deadlock
                // once the child fills the redirected pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// The defaults match the x64 Release v141 arguments passed by PostBuild, so an item is
        /// selected only when its arx value also equals the last argument.
        /// </summary>
        static JObject Item(string arx, string src_path, string desc_path, bool useSrcRoot = true, bool useDescRoot = true)
        {
            return new JObject { ["Platform"] = "x64", ["Configuration"] = "Release", ["PlatformToolset"] = "v141", ["arx"] = arx,
                ["useSrcRoot"] = useSrcRoot, ["useDescRoot"] = useDescRoot, ["src_path"] = src_path, ["desc_path"] = desc_path };
        }

        // Writes the config beside the executable and runs the post-build form for x64 Release v141 arx 2020.
        string PostBuild(params JObject[] items)
        {
            var config = new JObject { ["desc_root"] = Path.Combine(dir, "out"), ["src_root"] = Path.Combine(dir, "src"), ["items"] = new JArray(items) };
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, configName), config.ToString());
            // Argument order is name, toolset, configuration, platform, extension, config name and
            // then the arx value that the item must match.
            return Run("MyPlug", "v141", "Release", "x64", ".arx", configName, "2020");
        }

        string Copied(string folder)
        {
            return File.ReadAllText(Path.Combine(dir, "out", folder, "MyPlug.arx"));
        }

        [Fact]
        public void PostBuildCopiesFromSrcRootIntoDescRootForTheMatchingItem()
        {
            // A second item that differs only by platform must be skipped, which is why the other
            // folder must stay empty.
            var win32 = Item("2020", "x64/Release", "other");
            win32["Platform"] = "Win32";
            var output = PostBuild(Item("2020", "x64/Release", "plug"), win32);

            Assert.Contains("成功", output);
            Assert.Equal("new", Copied("plug"));
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "out", "other")));
        }

        [Fact]
        public void CmakeCopiesIntoTheFolderUnderDescRoot()
        {
            var cmakeConfig = Path.Combine(dir, "cmake.json");
            File.WriteAllText(cmakeConfig, new JObject { ["desc_root"] = Path.Combine(dir, "out") }.ToString());

            // Arguments are the full source file, a folder name under desc_root and the config
            // path.
            var output = Run("CMAKE", Path.Combine(dir, "src", "x64", "Release", "MyPlug.arx"), "plug", cmakeConfig);

            Assert.Contains("成功", output);
            Assert.Equal("new", Copied("plug"));
        }

        [Fact]
        public void PostBuildTakesTheOlderFolderWhenTheNewOneLacksTheFile()
        {
            // Only the bracketed Debug folder holds the file, so a copy containing old shows that
            // the executable looked past the exact x64/Debug path.
            Directory.CreateDirectory(Path.Combine(dir, "src", "x64", "Debug-[]-[]"));
            File.WriteAllText(Path.Combine(dir, "src", "x64", "Debug-[]-[]", "MyPlug.arx"), "old");

            Assert.Contains("成功", PostBuild(Item("2020", "x64/Debug", "plug")));
            Assert.Equal("old", Copied("plug"));
        }

        [Fact]
        public void PostBuildWithoutRootsTakesThePathsAsTheyStand()
        {
            // With both roots off, absolute paths are used unchanged and the configured roots are
            // ignored.
            var item = Item("2020", Path.Combine(dir, "src", "x64", "Release"), Path.Combine(dir, "out", "other"), false, false);

            Assert.Contains("成功", PostBuild(item));
            Assert.Equal("new", Copied("other"));
        }

        [Fact]
        public void PostBuildStopsOnEachMistake()
        {
            Assert.Equal("参数不足,请重新配置,(例如:$(ProjectName) $(PlatformToolset) $(Configuration) $(Platform) $(TargetExt) exepath.txt sysPath)",
                Run("MyPlug", "v141", "Release", "x64", ".arx").Trim());
            // Only the end is compared, so any text before the config name does not matter.
            Assert.EndsWith(configName + "文件未找到。", Run("MyPlug", "v141", "Release", "x64", ".arx", configName).Trim());
            Assert.Equal("MyPlug.arx未找到！", PostBuild(Item("2020", "x64/Missing", "plug")).Trim());
            // Arx 2021 cannot match the 2020 argument, and an item lacking desc_path is rejected
            // with the same message.
            Assert.Equal("没有找到相关的配置项！", PostBuild(Item("2021", "x64/Release", "plug")).Trim());
            var lacksKey = Item("2020", "x64/Release", "plug");
            lacksKey.Remove("desc_path");
            Assert.Equal("没有找到相关的配置项！", PostBuild(lacksKey).Trim());
        }

        [Fact]
        public void CmakeStopsOnEachMistake()
        {
            var src = Path.Combine(dir, "src", "x64", "Release", "MyPlug.arx");
            var cmakeConfig = Path.Combine(dir, "cmake.json");
            // Each step fixes one mistake: first the missing config argument, then the absent
            // desc_root key, then a folder that does not exist under desc_root.
            Assert.Equal("参数不足,请重新配置. -cmake", Run("CMAKE", src, "plug").Trim());
            File.WriteAllText(cmakeConfig, "{}");
            Assert.Equal("文件未找到 desc_root 配置。", Run("CMAKE", src, "plug", cmakeConfig).Trim());
            File.WriteAllText(cmakeConfig, new JObject { ["desc_root"] = Path.Combine(dir, "out") }.ToString());
            Assert.Equal(Path.Combine(dir, "out", "nowhere") + " 文件夹未找到!", Run("CMAKE", src, "nowhere", cmakeConfig).Trim());
        }
    }
}
