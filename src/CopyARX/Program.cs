/*
 * Copies a built file into a destination folder chosen from a JSON configuration, in one of two
 * modes picked by the first command-line argument. When the first argument is "CMAKE", it reads
 * desc_root from a given config file and copies a named source file into a subfolder under that
 * root. Otherwise it takes build-style arguments and loads a config file that sits beside the
 * running executable. It turns each complete entry of that file's items array into an ItemData and
 * picks the entry whose platform, configuration, toolset and arx match the arguments. That entry
 * decides how the source path and destination folder are built, and the file is then copied with
 * overwrite enabled.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;

namespace copyARX
{
    /// <summary>
    /// Holds one entry of the config's items array: four key fields used for matching, plus two
    /// flags and two paths that say where to copy from and to.
    /// </summary>
    public class ItemData
    {
        public String Platform;
        public String Configuration;
        public String PlatformToolset;
        public String arx;
        public bool useSrcRoot;
        public bool useDescRoot;
        public String src_path;
        public String desc_path;
        /// <summary>
        /// The flags default to true, so root-relative paths are assumed unless the entry says
        /// otherwise.
        /// </summary>
        public ItemData()
        {
            Platform = String.Empty;
            Configuration = String.Empty;
            PlatformToolset = String.Empty;
            arx = String.Empty;
            useSrcRoot= true;
            useDescRoot= true;
            src_path= String.Empty;
            desc_path = String.Empty;
        }
        /// <summary>
        /// Builds the lookup key from command-line values; fields not assigned here keep their type
        /// defaults, so the flags are false and the path strings are null.
        /// </summary>
        public ItemData(String platform, String config, String toolset,String arx)
        {         
            Platform = platform;
            Configuration = config;
            PlatformToolset = toolset;
            this.arx = arx;
        }
        /// <summary>
        /// Only the four key fields take part, so entries that differ only in flags or paths
        /// compare equal.
        /// </summary>
        public bool compare(ItemData data)
        {
            if (Platform == data.Platform  && Configuration == data.Configuration
               && PlatformToolset == data.PlatformToolset && arx == data.arx)
            {
                return true;
            }
            return false;
        }
    }
    class Program
    {
        static void Main(string[] args)
        {
            // In CMAKE mode the arguments are: args[1] the source file, args[2] the subfolder name
            // under desc_root, and args[3] the config file path.
            if (args.Length > 0 && args[0] == "CMAKE")
            {
                if (args.Length < 4)
                {
                    Console.WriteLine("参数不足,请重新配置. -cmake");
                    return;
                }
                var src = args[1];
                var desc = args[2];
                var cmakeConfig = args[3];
                if (!System.IO.File.Exists(cmakeConfig))
                {
                    Console.WriteLine(cmakeConfig + "文件未找到。");
                    return;
                }
                if (!System.IO.File.Exists(src))
                {
                    Console.WriteLine(src + "文件未找到。");
                    return;
                }
                String descRootDir = String.Empty;
                using (StreamReader sr = System.IO.File.OpenText(cmakeConfig))
                {
                    // The cast requires the JSON root to be an object; any other root type throws
                    // instead of printing a message.
                    var o = (JObject)JToken.ReadFrom(new JsonTextReader(sr));
                    JToken token;
                    if (o.TryGetValue("desc_root", out token) == false)
                    {
                        Console.WriteLine("文件未找到 desc_root 配置。");
                        return;
                    }
                    descRootDir = token.ToObject<string>();
                }
                // For example, desc_root "D:\out" and desc "bin" give "D:\out\bin", which must
                // already exist because no folder is created.
                var target = descRootDir + Path.DirectorySeparatorChar + desc;
                if (!System.IO.Directory.Exists(target))
                {
                    Console.WriteLine(String.Format("{0} 文件夹未找到!", target));
                    return;
                }
                // The copy keeps the source's own file name inside the target folder.
                var desc_path = target  + Path.DirectorySeparatorChar + System.IO.Path.GetFileName(src);
                System.IO.File.Copy(src, desc_path, true);
                Console.WriteLine(String.Format("拷贝文件从：\n {0}\n 到：\n {1} \n成功.", src, desc_path));
                return;
            }

            // Six arguments are required and a seventh, arx, is optional; without it arx stays
            // empty, so only items whose arx is "" can match.
            if (args.Length < 6)
            {
                Console.WriteLine("参数不足,请重新配置,(例如:$(ProjectName) $(PlatformToolset) $(Configuration) $(Platform) $(TargetExt) exepath.txt sysPath)");
                return;
            }
            var fileName = args[0];
            var toolset = args[1];
            var config = args[2];
            var platform = args[3];
            var exSuffix = args[4];
            var configFile = args[5];
            // Full path of the running executable; its directory is used to find the config file.
            var root = Process.GetCurrentProcess().MainModule.FileName;
            String arx = String.Empty;
            if (args.Length> 6)
            {
                arx=args[6];
            }

            // For example, "C:\tools\bin\copyARX.exe" becomes "C:\tools\bin", so configFile
            // becomes "C:\tools\bin\exepath.txt".
            root = root.Substring(0, root.LastIndexOf(Path.DirectorySeparatorChar));
            configFile = root + Path.DirectorySeparatorChar + configFile;
            root = root.Substring(0, root.LastIndexOf(Path.DirectorySeparatorChar)) + Path.DirectorySeparatorChar;
            if (!System.IO.File.Exists(configFile))
            {
                Console.WriteLine(configFile + "文件未找到。");
                return;
            }
            var configRootDir = String.Empty;
            using (StreamReader sr = System.IO.File.OpenText(configFile))
            {
                var o = (JObject)JToken.ReadFrom(new JsonTextReader(sr));
               
                JToken token;
                if (o.TryGetValue("desc_root", out token) == false)
                {
                    Console.WriteLine("文件未找到 desc_root 配置。");
                    return;
                }
                configRootDir = token.ToObject<string>();
                // Both roots are validated before the items are read, so a missing folder stops
                // the run even if no item would use it.
                if (!System.IO.Directory.Exists(configRootDir))
                {
                    Console.WriteLine("desc_root 文件夹未找到!");
                    return;
                }
                if (o.TryGetValue("src_root", out token) == false)
                {
                    Console.WriteLine("文件未找到 src_root 配置。");
                    return;
                }
                var src_rootDir = token.ToObject<string>();
                if (!System.IO.Directory.Exists(src_rootDir))
                {
                    Console.WriteLine("src_root 文件夹未找到!");
                    return;
                }
                if (o.TryGetValue("items", out token) == false)
                {
                    Console.WriteLine("文件未找到 items 配置。");
                    return;
                }
                var items = token.ToObject<JArray>();
                List<ItemData> all = new List<ItemData>();
                foreach (JObject item in items)
                {
                    // An item is added only if all eight keys are present; an entry missing any
                    // key is silently skipped and can never match.
                    var data = new ItemData();
                    if (item.TryGetValue("Platform", out token))
                    {
                        data.Platform = token.ToObject<string>();
                        if (item.TryGetValue("Configuration", out token))
                        {
                            data.Configuration = token.ToObject<string>();
                            if (item.TryGetValue("PlatformToolset", out token))
                            {
                                data.PlatformToolset = token.ToObject<string>();
                                if (item.TryGetValue("arx", out token))
                                {
                                    data.arx = token.ToObject<string>();
                                    if (item.TryGetValue("useSrcRoot", out token))
                                    {
                                        data.useSrcRoot = token.ToObject<bool>();
                                        if (item.TryGetValue("useDescRoot", out token))
                                        {
                                            data.useDescRoot = token.ToObject<bool>();
                                            if (item.TryGetValue("src_path", out token))
                                            {
                                                data.src_path = token.ToObject<String>();
                                                if (item.TryGetValue("desc_path", out token))
                                                {
                                                    data.desc_path = token.ToObject<String>();
                                                    all.Add(data);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                ItemData target = new ItemData(platform, config, toolset,arx);
                String newSrcFile = String.Empty;
                String oldSrcFile = String.Empty;
               
                String src = String.Empty;
                String desc = String.Empty;
                bool useDesc = false;
                ItemData useData = new ItemData();
                // The loop does not stop at the first match, so when several entries match, the
                // last one in the file is used.
                foreach (ItemData item in all)
                {
                    if (item.compare(target))
                    {
                        useData = item;
                        useDesc = true;
                    }
                }
                if (!useDesc)
                {
                    Console.WriteLine("没有找到相关的配置项！");
                    return;
                }
                if (useData.useSrcRoot)
                {
                    // For example, src_root "D:\out", src_path "x64\Release", fileName "Foo" and
                    // exSuffix ".arx" give "D:\out\x64\Release\Foo.arx"; the next line builds
                    // "D:\out\x64\Release-[]-[]\Foo.arx".
                    newSrcFile = String.Format("{0}{4}{1}{4}{2}{3}", src_rootDir, useData.src_path, fileName, exSuffix, Path.DirectorySeparatorChar);
                    oldSrcFile = String.Format("{0}{4}{1}-[]-[]{4}{2}{3}", src_rootDir, useData.src_path, fileName, exSuffix, Path.DirectorySeparatorChar);
                    // If only one of the two candidates exists it is used, if both exist the newer
                    // one wins, and if neither exists the run stops.
                    if (File.Exists(newSrcFile) && !File.Exists(oldSrcFile))
                        src = newSrcFile;
                    else if (!File.Exists(newSrcFile) && File.Exists(oldSrcFile))
                        src = oldSrcFile;
                    else if (File.Exists(newSrcFile) && File.Exists(oldSrcFile))
                    {
                        var t0 = File.GetLastWriteTime(newSrcFile);
                        var t1 = File.GetLastWriteTime(oldSrcFile);
                        // Equal write times pick the path without the "-[]-[]" suffix.
                        if (t0 >= t1)
                            src = newSrcFile;
                        else
                            src = oldSrcFile;
                    }
                    else
                    {
                       
                        Console.WriteLine(String.Format("{0}未找到！", fileName + exSuffix));
                        return;
                    }
                }
                else
                {
                    // With useSrcRoot false, src_path is taken as the full source directory and
                    // src_root is ignored.
                    src = useData.src_path + Path.DirectorySeparatorChar + fileName + exSuffix;
                }
                // Here the file has only been checked when useSrcRoot is true, so this check is
                // what covers the src_path-only branch.
                if (!File.Exists(src))
                {
                    Console.WriteLine(String.Format("{0}未找到！", src));
                    return;
                }
                if (useData.useDescRoot)
                {
                    desc = configRootDir + Path.DirectorySeparatorChar + useData.desc_path + Path.DirectorySeparatorChar;
                }
                else
                {
                    desc = useData.desc_path +Path.DirectorySeparatorChar;
                }
                if (!System.IO.Directory.Exists(desc))
                {
                    Console.WriteLine(string.Format("{0}未找到！", desc));
                    return;
                }
                desc = desc + fileName + exSuffix;
                // The destination name is built from fileName and exSuffix, and any existing file
                // with that name is overwritten.
                System.IO.File.Copy(src, desc, true);
                Console.WriteLine(String.Format("拷贝文件从：\n {0}\n 到：\n {1} \n成功.", src, desc));

            }

        }
    }

}
