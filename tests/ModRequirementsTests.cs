using System;
using System.IO;
using System.Linq;
using Xunit;

namespace KnoxActiv.Tests
{
    public sealed class ModRequirementsTests : IDisposable
    {
        private readonly TestFolder dir = new TestFolder();

        public void Dispose() { dir.Dispose(); }

        private static string Info(string id, string bounds = "")
        {
            return "name=Test\nid=" + id + "\n" + bounds;
        }

        /// <summary>Writes mods/folder/version/mod.info, with a media file where media says.</summary>
        private void Mod(string mods, string folder, string version, string info, string media = "versioned")
        {
            string mod = Path.Combine(mods, folder);
            dir.File(Path.Combine(mod, version, "mod.info"), info);
            if (media == "versioned") dir.File(Path.Combine(mod, version, "media", "lua", "shared", "knox.lua"), "--");
            if (media == "common") dir.File(Path.Combine(mod, "common", "media", "knox.txt"), "x");
            if (media == "empty") Directory.CreateDirectory(Path.Combine(mod, version, "media"));
        }

        private static string Workshop(string library, string item)
        {
            return Path.Combine(library, "steamapps", "workshop", "content", "108600", item, "mods");
        }

        private string Zomboid { get { return Path.Combine(dir.Path, "Zomboid"); } }

        private string ZomboidMods { get { return Path.Combine(Zomboid, "mods"); } }

        private string[] MissingIds()
        {
            return ModRequirements.Missing(Path.Combine(dir.Path, "game"), null, Zomboid).Select(m => m.Id).ToArray();
        }

        [Fact]
        public void MissingListsTheRequiredModsNotInstalledAcrossZomboidGameAndEverySteamLibrary()
        {
            string steam = dir.File("Steam/steam.exe", "");
            string library = Path.Combine(dir.Path, "Library2"), extra = Path.Combine(dir.Path, "Library3");
            string game = Path.Combine(library, "steamapps", "common", "ProjectZomboid");
            Directory.CreateDirectory(game);
            dir.File("Steam/steamapps/libraryfolders.vdf", "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + extra + "\"\n\t}\n}\n");
            Mod(Workshop(Path.Combine(dir.Path, "Steam"), "3171167894"), "damnlib", "42", Info("damnlib"));
            Mod(Workshop(library, "2642541073"), "M998", "42.21", Info("92amgeneralM998"));
            Mod(Workshop(extra, "2799152995"), "M35", "42.13", Info("78amgeneralM35A2"));
            Mod(ZomboidMods, "Bandits2", "42.0", Info("Bandits2"));

            var missing = ModRequirements.Missing(game, steam, Zomboid);
            Assert.Equal(new[] { "TheIsland2" }, missing.Select(m => m.Id));
            Assert.Equal("https://steamcommunity.com/sharedfiles/filedetails/?id=3819756786", missing[0].Url);

            Mod(Path.Combine(game, "mods"), "TheIsland2", "42.21", Info("TheIsland2"));
            Assert.Empty(ModRequirements.Missing(game, steam, Zomboid));
        }

        [Fact]
        public void OnlyTheHighest42VersionFolderNotAbove42_21IsRead()
        {
            // 42.22 is above the game and skipped; 42.21 is read.
            Mod(ZomboidMods, "damnlib", "42.22", Info("damnlib", "versionMin=42.22\n"));
            Mod(ZomboidMods, "damnlib", "42.21", Info("damnlib"));
            // 42.21 fails its bounds, so the good 42.10 below it is not tried.
            Mod(ZomboidMods, "M998", "42.21", Info("92amgeneralM998", "versionMin=42.30\n"));
            Mod(ZomboidMods, "M998", "42.10", Info("92amgeneralM998"));
            // Only a 41 folder: not a Build 42 mod.
            Mod(ZomboidMods, "M35", "41.78", Info("78amgeneralM35A2"));
            // 42.10 is above 42.9, which fails its bounds.
            Mod(ZomboidMods, "Bandits2", "42.9", Info("Bandits2", "versionMax=42.0\n"));
            Mod(ZomboidMods, "Bandits2", "42.10", Info("Bandits2"));
            // A three-part folder equal to the game is not above it.
            Mod(ZomboidMods, "TheIsland2", "42.21.0", Info("TheIsland2"));

            Assert.Equal(new[] { "92amgeneralM998", "78amgeneralM35A2" }, MissingIds());
        }

        [Fact]
        public void ModInfoBoundsAreCheckedAgainst42_21()
        {
            Mod(ZomboidMods, "damnlib", "42", Info("damnlib", "versionMin=42.0\nversionMax=42.21\n"));
            Mod(ZomboidMods, "M998", "42", Info("92amgeneralM998", "versionMin=42.22\n"));
            Mod(ZomboidMods, "M35", "42", Info("78amgeneralM35A2", "versionMax=42.20.9\n"));
            Mod(ZomboidMods, "Bandits2", "42", Info("Bandits2", "versionMin=42.x\n"));
            Mod(ZomboidMods, "TheIsland2", "42", Info("TheIsland2", "versionMin=\nversionMax=42.21\n"));

            Assert.Equal(new[] { "92amgeneralM998", "78amgeneralM35A2", "Bandits2" }, MissingIds());
        }

        [Fact]
        public void AModNeedsMediaFilesAndItsExactIdFromModInfo()
        {
            Mod(ZomboidMods, "Library", "42", Info("damnlib"));
            Mod(ZomboidMods, "M998", "42", Info("92amgeneralM998"), "common");
            Mod(ZomboidMods, "M35", "42", Info("78amgeneralM35A2"), "none");
            Mod(ZomboidMods, "Bandits2", "42", Info("Bandits2"), "empty");
            Mod(ZomboidMods, "TheIsland2", "42", Info("theisland2"));

            Assert.Equal(new[] { "78amgeneralM35A2", "Bandits2", "TheIsland2" }, MissingIds());
        }

        private string Defaults { get { return Path.Combine(ZomboidMods, "default.txt"); } }

        [Fact]
        public void ActivateCreatesTheModListWhenThereIsNone()
        {
            Assert.True(ModRequirements.Activate(Zomboid));

            Assert.Equal("VERSION = 1,\r\n\r\nmods\r\n{\r\n    mod = damnlib,\r\n    mod = 92amgeneralM998,\r\n" +
                "    mod = 78amgeneralM35A2,\r\n    mod = Bandits2,\r\n    mod = TheIsland2,\r\n}\r\n\r\nmaps\r\n{\r\n}\r\n",
                File.ReadAllText(Defaults));
        }

        [Fact]
        public void ActivateAddsOnlyTheMissingModsWithTheFilesLineEndingAndKeepsABackup()
        {
            string original = "VERSION = 1,\n\nmods\n{\n    mod = damnlib,\n    mod = Bandits2,\n    mod = Autres,}\n\nmaps\n{\n    map = Muldraugh, KY,\n}\n";
            dir.File(Defaults, original);

            Assert.True(ModRequirements.Activate(Zomboid));
            string updated = "VERSION = 1,\n\nmods\n{\n    mod = damnlib,\n    mod = Bandits2,\n    mod = Autres,\n    mod = 92amgeneralM998,\n" +
                "    mod = 78amgeneralM35A2,\n    mod = TheIsland2,\n}\n\nmaps\n{\n    map = Muldraugh, KY,\n}\n";
            Assert.Equal(updated, File.ReadAllText(Defaults));
            string backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Defaults), "default.txt.knox-*.bak"));
            Assert.Equal(original, File.ReadAllText(backup));

            Assert.False(ModRequirements.Activate(Zomboid));
            Assert.Equal(updated, File.ReadAllText(Defaults));
            Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(Defaults)).Length);
        }

        [Fact]
        public void ActivateRefusesAModListItCannotRead()
        {
            foreach (var unreadable in new[] {
                "VERSION = 1,\n\nmods\n{\n}\n\nmods\n{\n}\n",
                "VERSION = 2,\n\nmods\n{\n}\n",
                "VERSION = 1,\n\nmaps\n{\n}\n" })
            {
                dir.File(Defaults, unreadable);
                Assert.Throws<InvalidOperationException>(() => ModRequirements.Activate(Zomboid));
                Assert.Equal(unreadable, File.ReadAllText(Defaults));
                Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Defaults)));
            }
        }
    }
}
