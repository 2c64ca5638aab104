// Stand-in for XUnity AutoTranslator: a plugin that sets AutoTranslator.Default to an engine answering
// from the plain file AutoTranslator/fr.txt of the game folder (English=French, one a line), a frame
// after each request. TryTranslate knows what it has translated in this run. Not XUnity's code.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace XUnity.AutoTranslator.Plugin.Core
{
    public static class AutoTranslator
    {
        public static AutoTranslatorPlugin Default { get; internal set; }
    }

    public sealed class TranslationResult
    {
        public bool Succeeded { get; internal set; }
        public string TranslatedText { get; internal set; }
        public string ErrorMessage { get; internal set; }
    }

    [BepInPlugin("gravydevsupreme.xunity.autotranslator", "XUnity Auto Translator", "1.0.0")]
    public sealed class AutoTranslatorPlugin : BaseUnityPlugin
    {
        private readonly Dictionary<string, string> file = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> translated = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<Action> answers = new List<Action>();

        private void Awake()
        {
            var path = Path.Combine(Paths.GameRootPath, "AutoTranslator", "fr.txt");
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path))
                {
                    var split = line.IndexOf('=');
                    if (split > 0 && !line.StartsWith("#")) file[line.Substring(0, split)] = line.Substring(split + 1);
                }
            AutoTranslator.Default = this;
        }

        private void Update()
        {
            var due = answers.ToArray();
            answers.Clear();
            foreach (var answer in due) answer();
        }

        private void OnDestroy() { if (AutoTranslator.Default == this) AutoTranslator.Default = null; }

        public bool TryTranslate(string text, out string translatedText) => translated.TryGetValue(text, out translatedText);

        public void TranslateAsync(string untranslatedText, Action<TranslationResult> onCompleted)
        {
            answers.Add(() =>
            {
                if (file.TryGetValue(untranslatedText, out var french))
                {
                    translated[untranslatedText] = french;
                    onCompleted(new TranslationResult { Succeeded = true, TranslatedText = french });
                }
                else onCompleted(new TranslationResult { ErrorMessage = "No translation in fr.txt for this text." });
            });
        }
    }
}

namespace XUnity.AutoTranslator.Plugin.Core.Configuration
{
    public static class Settings
    {
        /// <summary>Set when the engine stops itself; no request is sent after that.</summary>
        public static bool IsShutdown;
    }
}
