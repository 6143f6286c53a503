/*
 * Translates Korean interface text into the selected language at runtime, using a tab-separated
 * catalog loaded lazily from Resources whose rows hold ko/en/ja/es copies keyed by the Korean
 * text. Initialize picks the starting language before the first scene, and Select switches
 * language, optionally persists it, clears cached results and raises Changed. TranslateUi first
 * checks a bounded cache and then calls Translate, which tries an exact lookup before splitting
 * off rich-text tags, outer whitespace, placeholder templates, lines and separators and
 * translating each piece recursively. Results that still contain Hangul are collected in
 * MissingCopy.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>Runtime Korean interface shipping language contract.</summary>
    public static class GameLocalization
    {
        /// <summary>
        /// Base PlayerPrefs key; an isolated QA profile appends ".qa." and a profile GUID to it.
        /// </summary>
        public const string PreferenceKey = "ascent.ui.language.v1";
        /// <summary>
        /// Keyed by the Korean column; each row is indexed by (int)GameLanguage, so the enum's
        /// integer values must follow the catalog's column order.
        /// </summary>
        static readonly Dictionary<string, string[]> entries = new Dictionary<string, string[]>(System.StringComparer.Ordinal);
        /// <summary>
        /// Only rows whose Korean text has {n} placeholders become templates; Load sorts them so
        /// more specific ones are tried first.
        /// </summary>
        static readonly List<Template> templates = new List<Template>();
        /// <summary>
        /// Holds results for Current only; Select clears it, and TranslateUi empties it entirely
        /// once it reaches 256 entries.
        /// </summary>
        static readonly Dictionary<string, string> cache = new Dictionary<string, string>(System.StringComparer.Ordinal);
        static readonly HashSet<string> missing = new HashSet<string>(System.StringComparer.Ordinal);
        static readonly Regex slots = new Regex(@"\{([0-9]+)\}", RegexOptions.CultureInvariant);
        /// <summary>
        /// The capture group makes Split keep each separator at an odd index, so even indices hold
        /// the text between separators.
        /// </summary>
        static readonly Regex separators = new Regex(@"(\s*·\s*|\s*\|\s*|\s*//\s*|\s*›\s*|\s*→\s*)", RegexOptions.CultureInvariant);
        /// <summary>
        /// Captured so Split leaves b/i/color/size tags at odd indices and plain text at even
        /// indices.
        /// </summary>
        static readonly Regex richTags = new Regex(@"(</?(?:b|i|color|size)(?:=[^<>]+)?>)", RegexOptions.CultureInvariant);
        static string ActivePreferenceKey
        {
            // Under in-memory validation a key exists only when a "-ascentLanguageProfile="
            // argument carries a 32-digit "N" GUID; null means nothing is read or saved.
            get
            {
                if (DevelopmentStorageScope.InMemoryValidation)
                {
                    foreach (string argument in System.Environment.GetCommandLineArgs())
                        if (argument.StartsWith("-ascentLanguageProfile=", System.StringComparison.Ordinal) &&
                            System.Guid.TryParseExact(argument.Substring("-ascentLanguageProfile=".Length), "N", out System.Guid profile))
                            return PreferenceKey + ".qa." + profile.ToString("N");
                    return null;
                }
                return PreferenceKey;
            }
        }
        public static string DevelopmentPreferenceKey { get {
            return DevelopmentStorageScope.InMemoryValidation ? ActivePreferenceKey : null;
        } }
        static bool rejectDevelopmentSave;
        /// <summary>
        /// Makes later persisted Select calls fail and roll back; allowed only during manual play
        /// review with an isolated profile key.
        /// </summary>
        public static void DevelopmentRejectLanguageSave(bool reject)
        {
            if (!DevelopmentStorageScope.ManualPlayReview || DevelopmentPreferenceKey == null)
                throw new System.InvalidOperationException("Language save fault injection requires an isolated manual QA profile.");
            rejectDevelopmentSave = reject;
        }
        static bool loaded;
        public static GameLanguage Current { get; private set; } = GameLanguage.Korean;
        public static event System.Action Changed;
        public static int EntryCount { get { Load(); return entries.Count; } }
        /// <summary>
        /// Exposes the live set, which Select clears and TranslateUi caps at 256 entries.
        /// </summary>
        public static IEnumerable<string> MissingCopy { get { return missing; } }
        public static IEnumerable<string> AllCopy(GameLanguage language)
        {
            Load();
            foreach (string[] row in entries.Values) yield return row[(int)language];
        }
        public static IEnumerable<KeyValuePair<string,string>> Catalog(GameLanguage language)
        {
            Load();
            foreach (KeyValuePair<string,string[]> pair in entries) yield return new KeyValuePair<string,string>(pair.Key, pair.Value[(int)language]);
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Initialize()
        {
            // Priority rises in order: system language, then a valid saved code, then any valid
            // "-ascentLanguage=" argument, the last one winning.
            GameLanguage detected = FromSystemLanguage(Application.systemLanguage);
            string preferenceKey = ActivePreferenceKey;
            if (preferenceKey != null && TryCode(PlayerPrefs.GetString(preferenceKey, string.Empty), out GameLanguage saved)) detected = saved;
            foreach (string argument in System.Environment.GetCommandLineArgs())
                if (argument.StartsWith("-ascentLanguage=", System.StringComparison.Ordinal) && TryCode(argument.Substring("-ascentLanguage=".Length), out GameLanguage forced)) detected = forced;
            // persist is false so a command-line override is never written back as the saved
            // preference.
            Select(detected, false);
        }
        public static GameLanguage FromSystemLanguage(SystemLanguage language)
        { return language == SystemLanguage.Korean ? GameLanguage.Korean : language == SystemLanguage.Spanish ? GameLanguage.Spanish : language == SystemLanguage.Japanese ? GameLanguage.Japanese : GameLanguage.English; }
        public static string Code(GameLanguage language)
        { return language == GameLanguage.Korean ? "ko" : language == GameLanguage.Japanese ? "ja" : language == GameLanguage.Spanish ? "es" : "en"; }
        /// <summary>
        /// Matching is exact and case-sensitive; any other code yields the cast -1, which IsDefined
        /// rejects unless the enum declares that value.
        /// </summary>
        public static bool TryCode(string code, out GameLanguage language)
        { language = code == "ko" ? GameLanguage.Korean : code == "en" ? GameLanguage.English : code == "ja" ? GameLanguage.Japanese : code == "es" ? GameLanguage.Spanish : (GameLanguage)(-1); return System.Enum.IsDefined(typeof(GameLanguage), language); }
        public static string NativeName(GameLanguage language)
        { return language == GameLanguage.Korean ? "한국어" : language == GameLanguage.Japanese ? "日本語" : language == GameLanguage.Spanish ? "Español" : "English"; }
        /// <summary>
        /// Returns whether the choice was stored; persist=false always returns true, while a
        /// missing key or a failed save returns false but still applies the language.
        /// </summary>
        public static bool Select(GameLanguage language, bool persist = true)
        {
            if (!System.Enum.IsDefined(typeof(GameLanguage), language)) throw new System.ArgumentOutOfRangeException("language");
            bool saved = true;
            if (persist)
            {
                string preferenceKey = ActivePreferenceKey;
                if (preferenceKey == null) saved = false;
                else
                {
                    // The previous value is captured so a failed save can restore PlayerPrefs to
                    // what it held before.
                    bool hadPrevious = PlayerPrefs.HasKey(preferenceKey);
                    string previousValue = PlayerPrefs.GetString(preferenceKey, string.Empty);
                    try
                    {
                        PlayerPrefs.SetString(preferenceKey, Code(language));
                        // Throws after SetString so the rollback path below undoes a value already
                        // written to memory.
                        if (rejectDevelopmentSave) throw new System.IO.IOException("simulated isolated language save failure");
                        PlayerPrefs.Save();
                    }
                    catch (System.Exception exception)
                    {
                        saved = false;
                        // Restores or deletes the key so an unsaved code cannot be flushed by some
                        // later PlayerPrefs.Save.
                        if (hadPrevious) PlayerPrefs.SetString(preferenceKey, previousValue);
                        else PlayerPrefs.DeleteKey(preferenceKey);
                        Debug.LogWarning("[GameLocalization] Language applies to this session only: " + exception.GetType().Name);
                    }
                }
            }
            // The cache and missing set refer to the old language, so both are cleared before
            // listeners are notified.
            Current = language; cache.Clear(); missing.Clear(); Changed?.Invoke(); return saved;
        }
        /// <summary>
        /// Each row must have exactly four non-blank columns with the same placeholders as the
        /// Korean column; a duplicate Korean key makes Dictionary.Add throw.
        /// </summary>
        static void Load()
        {
            if (loaded) return;
            TextAsset asset = Resources.Load<TextAsset>("Localization/CoreUi");
            if (asset == null) throw new System.InvalidOperationException("Bundled UI translation catalog missing.");
            foreach (string line in asset.text.Split('\n'))
            {
                string row = line.TrimEnd('\r');
                if (row.Length == 0 || row.StartsWith("#", System.StringComparison.Ordinal)) continue;
                string[] parts = row.Split('\t');
                if (parts.Length != 4) throw new System.InvalidOperationException("UI catalog must have ko/en/ja/es columns.");
                for (int i = 0; i < parts.Length; i++)
                {
                    // A literal backslash-n in the catalog becomes a real newline.
                    parts[i] = parts[i].Replace("\\n", "\n");
                    if (string.IsNullOrWhiteSpace(parts[i])) throw new System.InvalidOperationException("Empty UI translation."); if (i > 0 && SlotSignature(parts[i]) != SlotSignature(parts[0])) throw new System.InvalidOperationException("UI translation placeholder mismatch: " + parts[0]);
                }
                entries.Add(parts[0], parts);
                // The Korean column's placeholders must be {0}, {1}, … in order without repeats,
                // so "{1} {0}" throws.
                MatchCollection slotMatches = slots.Matches(parts[0]);
                if (slotMatches.Count == 0) continue;
                string pattern = string.Empty;
                int previousEnd = 0;
                int expectedIndex = 0;
                foreach (Match slot in slotMatches)
                {
                    if (int.Parse(slot.Groups[1].Value, CultureInfo.InvariantCulture) != expectedIndex++)
                        throw new System.InvalidOperationException("Source placeholders must be unique and ordered: " + parts[0]);
                    // Each placeholder becomes a lazy capture that cannot cross CR, LF, '·' or
                    // '|'; e.g. "체력 {0}" gets Prefix "체력 " and a pattern anchored at both ends.
                    pattern += Regex.Escape(parts[0].Substring(previousEnd, slot.Index - previousEnd)) + "([^\\r\\n·|]+?)";
                    previousEnd = slot.Index + slot.Length;
                }
                pattern += Regex.Escape(parts[0].Substring(previousEnd));
                // The 10 ms timeout bounds each match attempt; Translate treats a timeout as no
                // match.
                templates.Add(new Template { Prefix = parts[0].Substring(0, slotMatches[0].Index), Copy = parts, Pattern = new Regex("\\A" + pattern + "\\z", RegexOptions.CultureInvariant, System.TimeSpan.FromMilliseconds(10)) });
            }
            // Longer literal prefixes come first, then longer Korean sources, so a bare "{0}" row
            // with an empty prefix is tried last.
            templates.Sort((a,b) => a.Prefix.Length == b.Prefix.Length ? b.Copy[0].Length.CompareTo(a.Copy[0].Length) : b.Prefix.Length.CompareTo(a.Prefix.Length));
            loaded = true;
        }
        /// <summary>
        /// Sorting compares placeholder sets regardless of order, so a translation may reorder {0}
        /// and {1} but must use the same ones.
        /// </summary>
        static string SlotSignature(string text)
        {
            List<string> found = new List<string>();
            foreach (Match match in slots.Matches(text)) found.Add(match.Value);
            found.Sort(System.StringComparer.Ordinal);
            return string.Join(",", found);
        }
        /// <summary>
        /// Counts only precomposed syllables U+AC00–U+D7A3; lone Jamo are not detected.
        /// </summary>
        public static bool HasHangul(string text) { if (text != null) foreach (char c in text) if (c >= 0xAC00 && c <= 0xD7A3) return true; return false; }
        sealed class Template { public string Prefix; public Regex Pattern; public string[] Copy; }
        public static string TranslateUi(string source)
        {
            // Korean or empty input is returned as is, with null becoming empty; each translated
            // result is cached and recorded as missing if Hangul survives.
            if (string.IsNullOrEmpty(source) || Current == GameLanguage.Korean) return source ?? string.Empty; Load(); string cached; if (cache.TryGetValue(source, out cached)) return cached; string translated = Translate(source, 0); if (cache.Count >= 256) cache.Clear(); cache[source] = translated; if (HasHangul(translated) && missing.Count < 256) missing.Add(source); return translated;
        }
        static string Translate(string source, int depth)
        {
            // Depth above 5 returns the fragment untranslated; text with no Hangul also passes
            // through unchanged.
            if (depth > 5) return source; string[] row; if (entries.TryGetValue(source, out row)) return row[(int)Current]; if (!HasHangul(source)) return source;
            // Only the even-index text pieces are translated, so tags are kept exactly as written.
            string[] markup = richTags.Split(source); if (markup.Length > 1) { for (int i = 0; i < markup.Length; i += 2) markup[i] = Translate(markup[i], depth + 1); return string.Concat(markup); }
            // Strips outer whitespace, translates the core and puts the original leading and
            // trailing whitespace back around it.
            string trimmed = source.Trim(); if (trimmed != source) return source.Substring(0, source.IndexOf(trimmed, System.StringComparison.Ordinal)) + Translate(trimmed, depth + 1) + source.Substring(source.IndexOf(trimmed, System.StringComparison.Ordinal)+trimmed.Length);
            foreach (Template template in templates)
            {
                // The ordinal prefix test is a quick filter before running the regex.
                if (!source.StartsWith(template.Prefix, System.StringComparison.Ordinal)) continue;
                Match match;
                try { match = template.Pattern.Match(source); }
                catch (RegexMatchTimeoutException) { continue; }
                if (!match.Success) continue; object[] slots = new object[match.Groups.Count - 1];
                // Captured values are translated recursively; a captured "3" has no Hangul and is
                // returned unchanged before formatting into the target copy.
                for (int i = 0; i < slots.Length; i++) slots[i] = Translate(match.Groups[i+1].Value, depth + 1);
                return string.Format(CultureInfo.InvariantCulture, template.Copy[(int)Current], slots);
            }
            // Lines are translated independently only after whole-string and template matches have
            // failed.
            if (source.Contains("\n")) return string.Join("\n", System.Array.ConvertAll(source.Split('\n'), item => Translate(item, depth + 1)));
            string[] separatorParts = separators.Split(source); if (separatorParts.Length > 1) { for (int i = 0; i < separatorParts.Length; i += 2) separatorParts[i] = Translate(separatorParts[i], depth + 1); return string.Concat(separatorParts); }
            // Untranslated Hangul falls through here and is later recorded by TranslateUi.
            return source;
        }
    }
}
