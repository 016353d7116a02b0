/*
 * Works out which mods from a fixed list are absent from the user's installs, and adds missing
 * ones to the startup mod list. Missing gathers candidate mod folders from the user mods folder,
 * the game's mods folder and each workshop item under the Steam library roots that WorkshopRoots
 * finds. It then asks InstalledId for each folder's id, and only non-null ids count as installed.
 * InstalledId uses ParseVersion, Field and Compatible to choose a versioned subfolder and check
 * its mod.info against the supported game version. Activate does not depend on the scan: it edits
 * default.txt through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace KnoxActiv
{
    /// <summary>
    /// Holds one required mod. Id is matched against the id field of mod.info and against the mod =
    /// entries of default.txt, while WorkshopId only feeds Url.
    /// </summary>
    public sealed class RequiredMod
    {
        public readonly string Id;
        public readonly string Name;
        public readonly string WorkshopId;

        public RequiredMod(string id, string name, string workshopId)
        {
            Id = id;
            Name = name;
            WorkshopId = workshopId;
        }

        public string Url
        {
            get { return "https://steamcommunity.com/sharedfiles/filedetails/?id=" + WorkshopId; }
        }
    }

    public static class ModRequirements
    {
        /// <summary>
        /// Ids are compared case-sensitively in both Missing and Activate, so they must match each
        /// mod's own id spelling exactly. Activate appends missing ones in this order.
        /// </summary>
        public static readonly RequiredMod[] Required = new RequiredMod[]
        {
            new RequiredMod("damnlib", "that DAMN Library", "3171167894"),
            new RequiredMod("92amgeneralM998", "'92 AM General M998 + M101A3 Trailer", "2642541073"),
            new RequiredMod("78amgeneralM35A2", "'78 AM General M35 Series Trucks", "2799152995"),
            new RequiredMod("Bandits2", "Bandits (Build 42)", "3268487204"),
            new RequiredMod("TheIsland2", "The Island 2 - Cappleton", "3819756786")
        };
        private static readonly Version SupportedGame = new Version(42, 21, 0);

        private static IEnumerable<string> Children(string path)
        {
            // A missing folder yields an empty sequence instead of throwing, so callers can probe
            // paths that may not exist.
            return Directory.Exists(path) ? Directory.GetDirectories(path) : new string[0];
        }

        private static Version ParseVersion(string value)
        {
            var parts = value.Trim().Split('.');
            if (parts.Length < 1 || parts.Length > 4)
            {
                return null;
            }
            var parsed = new int[4];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], out parsed[i]) || parsed[i] < 0)
                {
                    return null;
                }
            }
            return new Version(parsed[0], parsed[1], parsed[2], parsed[3]);
        }

        private static string Field(string text, string name)
        {
            // The multiline anchor means the key only matches at the start of a line, after
            // optional whitespace. The value is the rest of that line, trimmed, and the first
            // occurrence wins; a missing key gives null.
            var match = Regex.Match(text,
                @"(?m)^\s*" + Regex.Escape(name) + @"\s*=[ \t]*([^\r\n]*)");
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        private static bool Compatible(string info)
        {
            var game = ParseVersion(SupportedGame.ToString());
            foreach (var bound in new[] { "versionMin", "versionMax" })
            {
                var text = Field(info, bound);
                // A missing or blank bound places no restriction.
                if (string.IsNullOrEmpty(text)) continue;
                var required = ParseVersion(text);
                if (required == null ||
                    (bound == "versionMin" && required > game) ||
                    (bound == "versionMax" && required < game))
                {
                    return false;
                }
            }
            return true;
        }

        private static string InstalledId(string mod)
        {
            var candidates = new List<KeyValuePair<Version, string>>();
            foreach (var directory in Children(mod))
            {
                var version = ParseVersion(Path.GetFileName(directory));
                // Only subfolders named as a version with major 42, no higher than the supported
                // version and holding a mod.info, are candidates. With folders 42.0, 42.13 and
                // 42.30, the last is skipped and 42.13 is chosen.
                if (version == null || version.Major != 42 || version > ParseVersion(SupportedGame.ToString()) ||
                    !File.Exists(Path.Combine(directory, "mod.info"))) continue;
                candidates.Add(new KeyValuePair<Version, string>(version, directory));
            }
            // With no candidate, the default pair has a null Value, which the next line turns into
            // null.
            var selected = candidates.OrderByDescending(v => v.Key).FirstOrDefault();
            if (selected.Value == null) return null;
            string info = File.ReadAllText(Path.Combine(selected.Value, "mod.info"));
            // Only the newest candidate's mod.info is tested. If that newest folder is
            // incompatible, the whole mod counts as absent, even when an older folder would pass.
            if (!Compatible(info)) return null;
            var roots = new[]
            {
                Path.Combine(selected.Value, "media"),
                Path.Combine(mod, "common", "media")
            };
            // The mod also needs at least one file somewhere under its versioned media folder or a
            // shared common/media folder. The result is still null when mod.info has no id line.
            return roots.Any(p => Directory.Exists(p) && Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories).Any()) ? Field(info, "id") : null;
        }

        /// <summary>
        /// Collects steamapps folders from three places: the folder two levels above the game when
        /// the game's parent is named common, the folder beside the Steam executable, and each
        /// library path listed in a libraryfolders.vdf found in those. Each one is then extended to
        /// its workshop content folder, and paths that differ only in case collapse in the set.
        /// </summary>
        public static string[] WorkshopRoots(string game, string steamExe)
        {
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(game))
            {
                var common = Directory.GetParent(game);
                if (common != null && common.Name.Equals("common", StringComparison.OrdinalIgnoreCase) && common.Parent != null)
                    roots.Add(common.Parent.FullName);
            }
            if (!string.IsNullOrEmpty(steamExe))
                roots.Add(Path.Combine(Path.GetDirectoryName(steamExe), "steamapps"));
            // Loops over a snapshot because the loop adds to roots; libraries added here are not
            // searched for further vdf files.
            foreach (var root in roots.ToArray())
            {
                var library = Path.Combine(root, "libraryfolders.vdf");
                if (!File.Exists(library)) continue;
                foreach (Match match in Regex.Matches(File.ReadAllText(library), "\"path\"\\s+\"([^\"]+)\""))
                    roots.Add(Path.Combine(match.Groups[1].Value.Replace("\\\\", "\\"), "steamapps"));
            }
            return roots.Select(p => Path.Combine(p, "workshop", "content", "108600")).ToArray();
        }

        public static RequiredMod[] Missing(string game, string steamExe, string zomboid)
        {
            // Local mods folders come first, then each workshop item's mods subfolder; the
            // case-insensitive Distinct drops repeats.
            var parents = new List<string> { Path.Combine(zomboid, "mods"), Path.Combine(game, "mods") };
            foreach (var workshop in WorkshopRoots(game, steamExe))
                foreach (var item in Children(workshop))
                    parents.Add(Path.Combine(item, "mods"));

            var installed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var parent in parents.Distinct(StringComparer.OrdinalIgnoreCase))
                foreach (var mod in Children(parent))
                {
                    var id = InstalledId(mod);
                    if (id != null) installed.Add(id);
                }
            // Keeps list order. A mod counts as missing when no scanned folder reported its exact
            // id.
            return Required.Where(m => !installed.Contains(m.Id)).ToArray();
        }

        /// <summary>
        /// Returns false when every required id already has a mod = entry, and true after writing.
        /// It throws, leaving the file untouched, when the text lacks a VERSION = 1, line or does
        /// not have exactly one mods block without nested braces.
        /// </summary>
        public static bool Activate(string zomboid)
        {
            string modsFolder = Path.Combine(zomboid, "mods");
            string defaults = Path.Combine(modsFolder, "default.txt");
            // With no default.txt, a minimal template is used instead; it passes the checks below
            // and is written as a new file.
            string text = File.Exists(defaults)
                ? File.ReadAllText(defaults)
                : "VERSION = 1,\r\n\r\nmods\r\n{\r\n}\r\n\r\nmaps\r\n{\r\n}\r\n";

            var sections = Regex.Matches(text, @"\bmods\s*\{([^{}]*)\}");
            if (sections.Count != 1 ||
                !Regex.IsMatch(text, @"\bVERSION\s*=\s*1\s*,"))
            {
                throw new InvalidOperationException(
                    "La liste des mods au démarrage est illisible. Ouvrez le jeu et enregistrez " +
                    "votre sélection de mods, puis réessayez. Aucun fichier n'a été remplacé.");
            }

            Match section = sections[0];
            // Each entry is read as mod = value, with the value ending at the comma or the line
            // end; duplicates collapse.
            var active = new HashSet<string>(
                Regex.Matches(section.Groups[1].Value, @"\bmod\s*=\s*([^,\r\n]+)\s*,")
                    .Cast<Match>().Select(m => m.Groups[1].Value.Trim()),
                StringComparer.Ordinal);

            var missing = Required.Where(m => !active.Contains(m.Id)).ToArray();
            if (missing.Length == 0) return false;

            // Reuses the file's existing line-ending style so the inserted lines match.
            string newline = text.Contains("\r\n") ? "\r\n" : "\n";
            string entries = string.Concat(missing.Select(
                m => "    mod = " + m.Id + "," + newline));
            // Points at the closing brace of the mods block. In the template the character before
            // it is a newline, so "    mod = damnlib,\r\n" and the rest go straight in. When the
            // brace follows other text on its line, a newline is inserted first.
            int insertAt = section.Index + section.Length - 1;
            string updated = text.Insert(insertAt,
                (insertAt > 0 && text[insertAt - 1] != '\n' ? newline : "") + entries);

            Directory.CreateDirectory(modsFolder);
            // Writing a uniquely named temporary file first means default.txt is only swapped as a
            // whole. An existing file is replaced, and the old copy is kept beside it as a backup
            // named with a timestamp.
            string temporary = defaults + ".knox-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, updated, new UTF8Encoding(false));
                if (File.Exists(defaults))
                    File.Replace(temporary, defaults,
                        defaults + ".knox-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") +
                        "-" + Guid.NewGuid().ToString("N") + ".bak");
                else
                    File.Move(temporary, defaults);
            }
            finally
            {
                // Removes the temporary file when writing or replacing failed before it was moved
                // into place.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            return true;
        }
    }
}
