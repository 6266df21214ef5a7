/*
 * Keeps the list of plugin folders, stored as a JSON string array in AppPaths.VstPathsFile, and
 * the list of plugins found in them. Adding or removing a folder saves the file at once.
 * ScanAndCache reloads the folders from that file, walks each one, replaces DiscoveredPlugins with
 * what it finds, and counts how many paths are new since the previous scan. Plugin names are
 * unique across all folders, ignoring case, and the first one found wins. Errors while reading,
 * writing or listing are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace EVDELOR;

public static class Vst3PluginManager
{
    private static string ConfigPath => AppPaths.VstPathsFile;

    public static List<string> Vst3Folders { get; private set; } = [];
    public static List<Vst3PluginInfo> DiscoveredPlugins { get; private set; } = [];

    public static void LoadPaths()
    {
        if (File.Exists(ConfigPath))
        {
            try
            {
                string json = File.ReadAllText(ConfigPath);
                // A JSON null gives an empty list, while a file that fails to read or parse leaves
                // the current list as it was.
                Vst3Folders = JsonSerializer.Deserialize<List<string>>(json) ?? [];
            }
            catch { }
        }
    }

    public static void SavePaths()
    {
        try
        {
            string json = JsonSerializer.Serialize(Vst3Folders);
            File.WriteAllText(ConfigPath, json);
        }
        catch { }
    }

    /// <summary>
    /// The duplicate check compares paths case-sensitively.
    /// </summary>
    public static void AddPath(string path)
    {
        if (!Vst3Folders.Contains(path))
        {
            Vst3Folders.Add(path);
            SavePaths();
        }
    }

    public static void RemovePath(string path)
    {
        if (Vst3Folders.Contains(path))
        {
            Vst3Folders.Remove(path);
            SavePaths();
        }
    }

    public readonly struct PluginScanResult
    {
        public int Total { get; init; }
        public int Added { get; init; }
    }

    /// <summary>
    /// For example, a previous scan of A.vst3 and B.dll and a new scan finding a.vst3 and C.vst3
    /// give Total 2 and Added 1, since paths are compared ignoring case.
    /// </summary>
    public static PluginScanResult ScanAndCache(IProgress<string>? progress = null)
    {
        // Reloading first means the folder file on disk decides what is scanned, and when the file
        // is missing the list in memory is used.
        LoadPaths();
        var previous = new HashSet<string>(
            DiscoveredPlugins.Select(p => p.Path),
            StringComparer.OrdinalIgnoreCase);

        var list = new List<Vst3PluginInfo>();
        var foundNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Copied so the scan walks a fixed snapshot of the folder list.
        var folders = Vst3Folders.ToList();

        if (folders.Count == 0 && progress != null)
            progress.Report("No VST folders configured");

        for (int i = 0; i < folders.Count; i++)
        {
            if (progress != null)
                progress.Report($"Scanning {i + 1} of {folders.Count}");
            ScanPath(folders[i], foundNames, list);
        }

        DiscoveredPlugins = list;

        int added = list.Count(p => !previous.Contains(p.Path));
        return new PluginScanResult { Total = list.Count, Added = added };
    }

    /// <summary>
    /// Every file and folder below, as SearchOption.AllDirectories lists them, but passing over
    /// the folders that can't be read instead of ending the listing.
    /// </summary>
    private static readonly EnumerationOptions AllReadable = new() { RecurseSubdirectories = true, MatchType = MatchType.Win32, AttributesToSkip = 0 };

    /// <summary>
    /// A file path is added whatever its extension. For a folder, every .vst3 or .dll file at any
    /// depth is added first, then each .vst3 folder adds the .vst3 files inside it or, if it has
    /// none, itself. AttributesToSkip of 0 includes hidden and system entries. An exception stops
    /// this folder's scan but keeps what was already added.
    /// </summary>
    private static void ScanPath(string path, HashSet<string> foundNames, List<Vst3PluginInfo> into)
    {
        if (File.Exists(path))
        {
            AddPlugin(path, foundNames, into);
            return;
        }

        if (!Directory.Exists(path)) return;

        try
        {
            foreach (var file in Directory.GetFiles(path, "*.*", AllReadable))
            {
                if (file.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase) ||
                    file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    AddPlugin(file, foundNames, into);
                }
            }

            foreach (var dir in Directory.GetDirectories(path, "*.vst3", AllReadable))
            {
                var bundleFiles = Directory.GetFiles(dir, "*.vst3", AllReadable);
                if (bundleFiles.Length > 0)
                {
                    foreach (var f in bundleFiles)
                        AddPlugin(f, foundNames, into);
                }
                else
                {
                    AddPlugin(dir, foundNames, into);
                }
            }
        }
        catch { }
    }

    private static void AddPlugin(string path, HashSet<string> foundNames, List<Vst3PluginInfo> into)
    {
        // Only the .dll extension marks a VST2 plugin, so a bundle folder or a .vst3 file counts
        // as VST3.
        bool isVst2 = path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);

        string name;
        if (Directory.Exists(path))
        {
            // A bundle folder named "Synth.vst3" is listed as "Synth".
            name = Path.GetFileName(path).Replace(".vst3", "", StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            name = Path.GetFileNameWithoutExtension(path);
        }

        // Synth.dll and Synth.vst3 share the name "Synth", so only the first one found is listed.
        if (foundNames.Contains(name)) return;

        foundNames.Add(name);
        into.Add(new Vst3PluginInfo
        {
            Name = name,
            Path = path,
            IsVst2 = isVst2
        });
    }
}
