using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace EVDELOR
{
    // On-disk layout:
    //
    //   <Documents>\EVDELOR\
    //     Projects\                     <- project files (JSON)
    //     Autosave\recover.evdelor       <- autosave / recovery file
    //
    // Media paths inside the project folder are stored relative to the
    // project (e.g. "Samples/kick.wav") and resolved against the project
    // folder afterward; files are matched by name if the path no longer
    // resolves at all, so renaming/moving the project folder wholesale
    // is still fine.
    public static class ProjectStore
    {
        public static string ProjectsFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "EVDELOR", "Projects");

        public static string AutosaveFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "EVDELOR", "Autosave");

        public static string AutosaveFile => Path.Combine(AutosaveFolder, "recover.evdelor");

        public static void EnsureFolders()
        {
            Directory.CreateDirectory(ProjectsFolder);
            Directory.CreateDirectory(AutosaveFolder);
        }

        public static string ToRelative(string path, string projectDir)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            try
            {
                string abs = Path.GetFullPath(path);
                string rel = Path.GetRelativePath(projectDir, abs);
                // A path that escapes the project folder can't be
                // portably recovered later, so keep it absolute.
                return rel.StartsWith("..", StringComparison.Ordinal) ? path : rel.Replace('\\', '/');
            }
            catch { return path; }
        }

        /// <summary>
        /// Returns null or blank input unchanged; otherwise returns the first existing match, or
        /// the expected path even when the file is missing.
        /// </summary>
        public static string Resolve(string path, string projectDir)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            // Rooted paths stay as-is.
            string candidate = Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(projectDir, path.Replace('/', Path.DirectorySeparatorChar)));
            if (File.Exists(candidate)) return candidate;
            // Fallback: match by name anywhere under the project folder
            // (covers a manually rearranged project).
            string name = Path.GetFileName(path);
            if (string.IsNullOrEmpty(name) || !Directory.Exists(projectDir)) return candidate;
            // Returns the first file with the same name in any subfolder; with duplicates, which
            // one comes back depends on enumeration order.
            try { return Directory.EnumerateFiles(projectDir, name, SearchOption.AllDirectories).FirstOrDefault() ?? candidate; }
            catch { return candidate; }
        }

        // Applies relative->absolute resolution to every media reference
        // in a loaded project, in place.
        public static void ResolveMedia(PlaylistProject project, string projectDir)
        {
            foreach (var c in project.Clips) c.SourcePath = Resolve(c.SourcePath, projectDir);
            foreach (var t in project.Tracks)
            {
                t.SamplerPath = Resolve(t.SamplerPath, projectDir);
                // Older or partial projects may lack a drum kit list; this makes it an empty list
                // so later code can iterate it.
                t.DrumKit ??= new();
                foreach (var d in t.DrumKit) d.SamplePath = Resolve(d.SamplePath, projectDir) ?? d.SamplePath;
            }
        }

        // Serializes a copy of the project with its media paths made
        // project-relative.
        public static string SerializeForDisk(PlaylistProject project, string projectDir)
        {
            // Deep-ish clone via JSON round-trip so the live project
            // (still needed in memory after saving) keeps its original
            // absolute paths untouched.
            var copy = JsonSerializer.Deserialize<PlaylistProject>(JsonSerializer.Serialize(project)) ?? project;
            foreach (var c in copy.Clips) c.SourcePath = ToRelative(c.SourcePath, projectDir);
            foreach (var t in copy.Tracks)
            {
                t.SamplerPath = ToRelative(t.SamplerPath, projectDir);
                // Null results become empty strings in the saved copy.
                foreach (var d in t.DrumKit) d.SamplePath = ToRelative(d.SamplePath, projectDir) ?? "";
            }
            // Global-only concepts: a project copy never carries its own
            // library folders or favorites.
            copy.LibraryFolders = new();
            copy.Favorites = new();
            return JsonSerializer.Serialize(copy, new JsonSerializerOptions { WriteIndented = true });
        }
    }
}
