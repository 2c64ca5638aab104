/*
 * Startup checks that each build a new Game and drive it by host seconds or by player frames. They
 * cover strict mode stopping when the AutoTranslator ini turns UGUI capture back on, drops the
 * texture line or is missing; the native table needing enough keys and being picked up later from
 * the localization settings; an unreadable disk cache being kept and a good one reused on the next
 * start; nothing being translated or saved once the engine is shut down; and recipes being
 * translated only while the crafting panel shows.
 */
using System.IO;
using System.Linq;
using Xunit;
using XUnity.AutoTranslator.Plugin.Core.Configuration;

namespace ValheimModsFrench.Tests
{
    public sealed class StartTests
    {
        private const string SettingsWord = "word: forge_settings | Settings";
        private const string Welcome = "word: forge_welcome | Welcome to the forge";

        private static void Seconds(Game game, int count)
        {
            for (var i = 0; i < count; i++) game.Host.Second();
        }

        [Theory]
        [InlineData("EnableUGUI=False", "EnableUGUI=True")]
        [InlineData("EnableTextureTranslation=False", "")]
        public void AnIniThatDoesNotDisableEveryCaptureStopsStrictMode(string line, string replacement)
        {
            using var game = new Game();
            // Each edit leaves a capture no longer turned off: UGUI switched on, or the
            // EnableTextureTranslation line removed.
            game.Edit("BepInEx/config/AutoTranslatorConfig.ini", text => text.Replace(line, replacement));
            Seconds(game.Start(), 3);
            Assert.Contains("[Error:Valheim Mods French Strict] Le mode strict exige", game.Log);
            Assert.DoesNotContain("Mode strict actif", game.Log);
            // With strict mode off, neither mod words nor mod labels are translated.
            Assert.Equal("Settings", game.Snapshot()[SettingsWord]);
            Assert.Equal("Fill to max", game.Snapshot()["label: Fill to max"]);
        }

        [Fact]
        public void AMissingIniStopsStrictMode()
        {
            using var game = new Game();
            File.Delete(Path.Combine(game.Root, "BepInEx/config/AutoTranslatorConfig.ini"));
            Seconds(game.Start(), 3);
            // The log carries the message of the failed file read.
            Assert.Contains("[Error:Valheim Mods French Strict] Could not find file", game.Log);
            Assert.Equal("Settings", game.Snapshot()[SettingsWord]);
        }

        [Fact]
        public void FewerThanAHundredNativeKeysTranslateNothing()
        {
            using var game = new Game();
            // Keeps the first 99 lines of the CSV, header included, so fewer than a hundred keys
            // remain.
            game.Edit("localization.csv", text => string.Join("\r\n", text.Split("\r\n").Take(99)) + "\r\n");
            Seconds(game.Start(), 3);
            Assert.DoesNotContain("Protection native prête", game.Log);
            Assert.Equal("Settings", game.Snapshot()[SettingsWord]);
        }

        [Fact]
        public void TheNativeTableIsAlsoReadFromTheLocalizationSettings()
        {
            using var game = new Game();
            var csv = File.ReadAllText(Path.Combine(game.Root, "localization.csv"));
            game.Edit("localization.csv", text => string.Join("\r\n", text.Split("\r\n").Take(50)) + "\r\n");
            Seconds(game.Start(), 1);
            // After one second with a 50-line CSV, the full table is added as a TextAsset in the
            // localization settings, and two seconds later its 106 keys have been taken from
            // there.
            Localization.m_localizationSettings.Localizations.Add(new UnityEngine.TextAsset(csv));
            Seconds(game, 2);
            Assert.Contains("Protection native prête : 106 clés", game.Log);
            Assert.Equal("Réglages", game.Snapshot()[SettingsWord]);
        }

        [Fact]
        public void AnUnreadableCacheIsKeptWithAWarning()
        {
            using var game = new Game();
            Directory.CreateDirectory(Path.GetDirectoryName(game.CachePath));
            File.WriteAllText(game.CachePath, "<broken");
            game.Start();
            Assert.Contains("[Warning:Valheim Mods French Strict] Cache illisible, fichier conserve", game.Log);
            // The unreadable file is left as it was at start.
            Assert.Equal("<broken", File.ReadAllText(game.CachePath));
            game.Host.Run();
            game.Quit();
            // After a run and a quit, some file in the cache folder, whatever its name, still
            // holds the broken text.
            Assert.Contains(Directory.GetFiles(Path.GetDirectoryName(game.CachePath)), file => File.ReadAllText(file) == "<broken");
        }

        [Fact]
        public void TheNextStartTranslatesFromTheDiskCache()
        {
            using var game = new Game();
            game.Start().Host.Run();
            game.Quit();
            // Without fr.txt the engine has no file translations, so on the second start the
            // welcome text can only come from the cache saved by the first game.
            File.Delete(Path.Combine(game.Root, "AutoTranslator/fr.txt"));
            Seconds(game.Start(), 1);
            Assert.Matches("Cache persistant : [1-9][0-9]* traductions chargees.", game.Log);
            Assert.Equal("Bienvenue à la forge", game.Snapshot()[Welcome]);
        }

        [Fact]
        public void NothingIsSentOnceTheEngineIsShutDown()
        {
            using var game = new Game();
            game.Start();
            // Set after Start, so the running host sees the engine shut down; 30 seconds pass with
            // no translation and no cache file.
            Settings.IsShutdown = true;
            Seconds(game, 30);
            Assert.Contains("Moteur arrete par sa protection", game.Log);
            Assert.Equal("Welcome to the forge", game.Snapshot()[Welcome]);
            Assert.False(File.Exists(game.CachePath));
        }

        [Fact]
        public void RecipesAreLeftAloneWhileTheCraftingPanelIsHidden()
        {
            using var game = new Game();
            Seconds(game.Start(), 2);
            var gui = InventoryGui.instance;
            gui.Show(false);
            gui.m_recipeDecription.text = "Heals everyone over time.";
            // With PlayerLoop.Step at its 0.1 default, ten frames move the clocks on by one
            // second.
            for (var frame = 0; frame < 10; frame++) UnityEngine.PlayerLoop.Frame();
            // The English description set by hand is left alone while the panel is inactive.
            Assert.Equal("Heals everyone over time.", gui.m_recipeDecription.text);
            gui.Show(true);
            for (var frame = 0; frame < 10; frame++) UnityEngine.PlayerLoop.Frame();
            // Once the panel is shown, the description is translated within ten frames.
            Assert.Equal("Soigne progressivement toutes les personnes à proximité.", gui.m_recipeDecription.text);
        }
    }
}
