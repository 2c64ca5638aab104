/*
 * Gives each test its own copy of the sample game folder in a new temp directory, runs the example
 * GameHost on it with Console.Out captured, and deletes the copy on dispose. Start clears the
 * static state that the plugin policy, the engine settings and the Localization stub keep between
 * games, so one test can start, quit and start again on the same folder. Parallel tests are turned
 * off for the whole assembly because that static state and the console writer are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValheimModsFrench.Example;
using Xunit;
using XUnity.AutoTranslator.Plugin.Core.Configuration;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimModsFrench.Tests
{
    /// <summary>A copy of the sample game folder, played by the example host with the log captured.</summary>
    public sealed class Game : IDisposable
    {
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Taken when the Game is built, before Start redirects the console, so Dispose can put
        /// back the writer the test run had.
        /// </summary>
        private readonly TextWriter console = Console.Out;

        public Game()
        {
            Root = Path.Combine(Path.GetTempPath(), "vmf-" + Guid.NewGuid().ToString("N"));
            // Walks up from the test binaries' folder to the first ancestor that holds
            // example/game; if no ancestor has it, GetDirectoryName ends with null and
            // Path.Combine throws.
            var sample = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(sample, "example", "game"))) sample = Path.GetDirectoryName(sample);
            sample = Path.Combine(sample, "example", "game");
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // Any file whose full path contains ValheimModsFrench is left out of the copy.
                if (file.Contains("ValheimModsFrench")) continue;
                var target = Path.Combine(Root, Path.GetRelativePath(sample, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public string Root { get; }
        public GameHost Host { get; private set; }
        public string Log => log.ToString();
        /// <summary>
        /// StartTests checks that this file is absent to show that nothing was saved.
        /// </summary>
        public string CachePath => Path.Combine(Root, "BepInEx", "config", "ValheimModsFrench", "cache", "fr.xml");

        /// <summary>
        /// The path is relative to Root, as in AutoTranslator/fr.txt, and the whole file is read,
        /// changed and written back.
        /// </summary>
        public void Edit(string file, Func<string, string> change) =>
            File.WriteAllText(Path.Combine(Root, file), change(File.ReadAllText(Path.Combine(Root, file))));

        /// <summary>Starts the host the way the example does, after clearing what the last game left in memory.</summary>
        public Game Start()
        {
            // The policy is static and outlives each host, so its ready flag and all four
            // collections are emptied before a new host is built.
            var policy = Plugin.Policy;
            policy.Ready = false;
            policy.NativeKeys.Clear();
            policy.NativeTexts.Clear();
            policy.ModLiterals.Clear();
            policy.NativeLiteralFrench.Clear();
            Settings.IsShutdown = false;
            Localization.m_localizationSettings.Localizations.Clear();
            // Only Console.Out is captured; PlayerLoop prints exceptions from behaviours on
            // Console.Error, so those never reach Log.
            Console.SetOut(log);
            Host = new GameHost(Root);
            return this;
        }

        /// <summary>
        /// First throws if no shown text has that kind and original text.
        /// </summary>
        public string Shown(string kind, string before) => Host.Texts.First(t => t.Kind == kind && t.Before == before).After;

        /// <summary>
        /// Keys read as kind, colon, original, for example "word: forge_settings | Settings";
        /// ToDictionary throws if two texts share both.
        /// </summary>
        public Dictionary<string, string> Snapshot() => Host.Texts.ToDictionary(t => t.Kind + ": " + t.Before, t => t.After);

        public void Quit()
        {
            // Host is set to null so that the Quit made by Dispose after a test has already quit
            // does nothing.
            Host?.Quit();
            Host = null;
        }

        public void Dispose()
        {
            Quit();
            Console.SetOut(console);
            Directory.Delete(Root, true);
        }
    }
}
