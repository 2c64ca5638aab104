/*
 * TranslationQueue lets only one source be in flight at a time, with pacing and backoff.
 * PersistentTranslationCache keeps accepted translations and stores them as XML. Sources are
 * enqueued, and SetVisible promotes the ones on screen. Take hands out one source with a 45-second
 * deadline, and Complete or Finish must report back using the same start time. The outcome decides
 * whether the result is remembered, skipped for good, or blocked for two minutes, and failures
 * pause Take. The cache limits its size by insertion order and counts how many sources map to each
 * translation, so IsKnownTranslation can recognize output text. Load and Save go through a
 * whole-document XML file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ValheimModsFrench
{
    public sealed class TranslationQueue
    {
        /// <summary>
        /// Guards all queue state. C# locks are re-entrant, which lets SetVisible call Enqueue
        /// while it holds the lock.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Two FIFO lists of queued sources. The pending map points to each source's node, so a
        /// source can move between the lists without a search.
        /// </summary>
        private readonly LinkedList<string> waiting = new LinkedList<string>();
        private readonly LinkedList<string> urgent = new LinkedList<string>();
        private readonly Dictionary<string, LinkedListNode<string>> pending =
            new Dictionary<string, LinkedListNode<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each handed-out source to its deadline, which is start + 45 s. Take refuses new
        /// work while this has any entry.
        /// </summary>
        private readonly Dictionary<string, DateTime> running =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// A source cannot be enqueued again before its time here. Entries whose time has passed
        /// stay in the map but no longer block.
        /// </summary>
        private readonly Dictionary<string, DateTime> retry =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> completed =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<string> skipped = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The earliest time Take may hand out work. Pause only moves it later, while Take sets it
        /// to start + 3 s.
        /// </summary>
        private DateTime next;
        /// <summary>
        /// Counts items taken since the last reset. Failures reset it, and six counted successes
        /// trigger a 20-second pause.
        /// </summary>
        private int batch;
        /// <summary>
        /// Counts urgent items taken in a row. After four, a waiting item gets a turn.
        /// </summary>
        private int priorityStreak;
        private int consecutiveFailures;
        public int PendingCount { get { lock (gate) return pending.Count + running.Count; } }

        public double PauseSeconds(DateTime now)
        {
            // Seconds left on the current pause, or 0 when Take is not paused.
            lock (gate) return Math.Max(0, (next - now).TotalSeconds);
        }

        public void Pause(DateTime now, TimeSpan duration)
        {
            lock (gate)
            {
                DateTime until = now.Add(duration);
                // An existing longer pause is never shortened, so a 60-second pause leaves a
                // 10-minute one in place.
                if (until > next) next = until;
            }
        }

        public bool Enqueue(string source, DateTime now, bool priority = false)
        {
            // Blank sources and sources longer than 1000 characters are never queued.
            if (string.IsNullOrWhiteSpace(source) || source.Length > 1000) return false;
            lock (gate)
            {
                LinkedListNode<string> queued;
                if (pending.TryGetValue(source, out queued))
                {
                    // Re-enqueueing a waiting source with priority moves it to the urgent list. It
                    // still returns false because nothing new was added.
                    if (priority && queued.List == waiting)
                    {
                        waiting.Remove(queued);
                        urgent.AddLast(queued);
                    }
                    return false;
                }
                DateTime expiration;
                // Sources that are in flight, completed, skipped, or still inside their retry
                // window are rejected.
                if (running.ContainsKey(source) || completed.ContainsKey(source) || skipped.Contains(source) ||
                    (retry.TryGetValue(source, out expiration) && now < expiration)) return false;
                int load = pending.Count + running.Count;
                // Normal items stop at a load of 448, which keeps 64 slots for priority items.
                if (!priority && load >= 448) return false;
                // When full at 512, a priority item pushes out the newest waiting item. For
                // example, with a load of 512 and 10 waiting, the last waiting item is dropped and
                // the load stays at 512. If nothing is waiting, the priority item is refused.
                if (load >= 512)
                {
                    if (!priority || waiting.Last == null) return false;
                    LinkedListNode<string> old = waiting.Last;
                    waiting.RemoveLast();
                    pending.Remove(old.Value);
                }
                pending[source] = (priority ? urgent : waiting).AddLast(source);
                return true;
            }
        }

        public void SetVisible(IEnumerable<string> sources, DateTime now)
        {
            lock (gate)
            {
                // Urgent items that are no longer visible first drop to the end of the waiting
                // list. Each visible source is then enqueued with priority, which promotes it or
                // adds it.
                HashSet<string> visible = new HashSet<string>(sources, StringComparer.Ordinal);
                LinkedListNode<string> node = urgent.First;
                while (node != null)
                {
                    LinkedListNode<string> following = node.Next;
                    if (!visible.Contains(node.Value))
                    {
                        urgent.Remove(node);
                        waiting.AddLast(node);
                    }
                    node = following;
                }
                foreach (string source in sources) Enqueue(source, now, true);
            }
        }

        public string Take(DateTime now)
        {
            lock (gate)
            {
                List<string> expired = new List<string>();
                // A source whose deadline passed without Complete counts as a transient failure,
                // gets a 2-minute retry window, and is dropped from running.
                foreach (KeyValuePair<string, DateTime> entry in running)
                    if (now >= entry.Value) expired.Add(entry.Key);
                foreach (string expiredSource in expired)
                {
                    running.Remove(expiredSource);
                    retry[expiredSource] = now.AddMinutes(2);
                    RecordFailure(now, TranslationFailureKind.Transient);
                }
                if (expired.Count > 0)
                {
                    // Adds a flat 60-second pause. Pause keeps whichever end time is later, so a
                    // longer backoff from RecordFailure stays in force.
                    Pause(now, TimeSpan.FromSeconds(60));
                    batch = 0;
                }
                // Returns nothing while paused or while a request is still in flight, so at most
                // one source is out at a time.
                if (now < next || running.Count > 0) return null;

                LinkedListNode<string> node = null;
                // With 6 urgent and 2 waiting, the order is U U U U W U U W. When nothing is
                // waiting, urgent items are served without limit.
                if (urgent.Count > 0 && (priorityStreak < 4 || waiting.Count == 0))
                {
                    node = urgent.First;
                    priorityStreak++;
                }
                else if (waiting.Count > 0)
                {
                    node = waiting.First;
                    priorityStreak = 0;
                }
                if (node == null) return null;
                string source = node.Value;
                node.List.Remove(node);
                pending.Remove(source);
                // The caller must pass this same `now` as `started` to Complete, because Complete
                // checks that the deadline equals started + 45 s.
                running[source] = now.AddSeconds(45);
                // Sets a minimum of 3 s between the starts of two requests.
                next = now.AddSeconds(3);
                batch++;
                return source;
            }
        }

        public bool Finish(string source, string result, DateTime started, DateTime now)
        {
            // Finish is Complete reporting no failure. It returns true only if the result was
            // accepted.
            return Complete(source, result, started, now, TranslationFailureKind.None) ==
                TranslationCompletion.Translated;
        }

        /// <summary>
        /// Unavailable pauses for 5 minutes without counting as a consecutive failure. AccessDenied
        /// pauses for 10 minutes. Any other failure pauses for 60 s, except that every third
        /// consecutive failure pauses for 5 minutes and resets the count. Three transient failures
        /// in a row give 60 s, 60 s, then 5 min.
        /// </summary>
        private void RecordFailure(DateTime now, TranslationFailureKind kind)
        {
            batch = 0;
            if (kind == TranslationFailureKind.Unavailable)
            {
                Pause(now, TimeSpan.FromMinutes(5));
                return;
            }
            consecutiveFailures++;
            if (kind == TranslationFailureKind.AccessDenied) Pause(now, TimeSpan.FromMinutes(10));
            else if (consecutiveFailures >= 3) { Pause(now, TimeSpan.FromMinutes(5)); consecutiveFailures = 0; }
            else Pause(now, TimeSpan.FromSeconds(60));
        }

        private void Remember(string source, string value)
        {
            // At 4096 entries, adding a new source removes whichever key the dictionary enumerates
            // first.
            if (completed.Count >= 4096 && !completed.ContainsKey(source))
            {
                string oldest = null;
                foreach (string key in completed.Keys) { oldest = key; break; }
                completed.Remove(oldest);
            }
            completed[source] = value;
        }

        public TranslationCompletion Complete(string source, string result, DateTime started, DateTime now,
            TranslationFailureKind failure)
        {
            lock (gate)
            {
                DateTime expected;
                // Reports are ignored if the source is not running, if `started` belongs to a
                // different Take, or if the deadline has passed. For example, a source taken at
                // 12:00:00 has its deadline at 12:00:45, and a report at 12:00:50 is ignored.
                if (!running.TryGetValue(source, out expected) || expected != started.AddSeconds(45) || now >= expected)
                    return TranslationCompletion.Ignored;
                running.Remove(source);
                if (failure == TranslationFailureKind.AlreadyTranslated ||
                    failure == TranslationFailureKind.NotTranslatable)
                {
                    // These outcomes do not count toward batch pacing, so Take's increment is
                    // undone, with a floor of 0.
                    batch = Math.Max(0, batch - 1);
                    retry.Remove(source);
                    if (failure == TranslationFailureKind.AlreadyTranslated)
                    {
                        // Stored as mapping to itself. Get then returns the source, and the source
                        // is never queued again.
                        Remember(source, source);
                        return TranslationCompletion.AlreadyTranslated;
                    }
                    // At 4096 entries, the first element the set enumerates is removed.
                    if (skipped.Count >= 4096)
                    {
                        string oldest = null;
                        foreach (string key in skipped) { oldest = key; break; }
                        skipped.Remove(oldest);
                    }
                    skipped.Add(source);
                    return TranslationCompletion.Skipped;
                }
                // A result is accepted only if it is non-blank and has the same markers as the
                // source. Otherwise a reply without a stated failure is handled as
                // InvalidResponse.
                if (failure == TranslationFailureKind.None && !string.IsNullOrWhiteSpace(result) &&
                    TranslationPolicy.SameMarkers(source, result))
                {
                    Remember(source, result);
                    retry.Remove(source);
                    consecutiveFailures = 0;
                    if (batch >= 6) { Pause(now, TimeSpan.FromSeconds(20)); batch = 0; }
                    return TranslationCompletion.Translated;
                }
                // Once 2048 windows exist, every retry window is dropped at once before this one
                // is added.
                if (retry.Count >= 2048) retry.Clear();
                retry[source] = now.AddMinutes(2);
                RecordFailure(now, failure == TranslationFailureKind.None ?
                    TranslationFailureKind.InvalidResponse : failure);
                return TranslationCompletion.RetryScheduled;
            }
        }

        public string Get(string source)
        {
            lock (gate) { string value; return completed.TryGetValue(source, out value) ? value : null; }
        }
    }

    /// <summary>
    /// One source/translation pair as written to the cache XML.
    /// </summary>
    public sealed class CacheEntry
    {
        public string Source;
        public string Translation;
    }

    public sealed class CacheDocument
    {
        /// <summary>
        /// Load rejects any file whose Version is not 1 or whose Language is not "fr".
        /// </summary>
        public int Version = 1;
        public string Language = "fr";
        public List<CacheEntry> Entries = new List<CacheEntry>();
    }

    public sealed class PersistentTranslationCache
    {
        private readonly string path;
        private readonly object gate = new object();
        private readonly Dictionary<string, string> values =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Sources in insertion order, each listed once. It drives the oldest-first eviction and
        /// the order entries are saved in.
        /// </summary>
        private readonly Queue<string> order = new Queue<string>();
        /// <summary>
        /// Maps each translation text to how many sources map to it, leaving out identity mappings.
        /// </summary>
        private readonly Dictionary<string, int> targets = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Set by any change and cleared after a successful Save or Load, so Save skips writing
        /// when nothing changed.
        /// </summary>
        private bool dirty;

        public PersistentTranslationCache(string file) { path = file; }
        public int Count { get { lock (gate) return values.Count; } }

        public string Get(string source)
        {
            lock (gate) { string value; return values.TryGetValue(source, out value) ? value : null; }
        }

        public bool IsKnownTranslation(string source)
        {
            lock (gate) return source != null && targets.ContainsKey(source);
        }

        private void AddTarget(string source, string translation, int delta)
        {
            // Identity mappings are not counted, so a text that translates to itself is not
            // reported as a known translation.
            if (source == translation) return;
            int count;
            targets.TryGetValue(translation, out count);
            count += delta;
            // The entry is removed at zero, so every stored count stays positive.
            if (count <= 0) targets.Remove(translation);
            else targets[translation] = count;
        }

        public bool Put(string source, string translation)
        {
            // Rejects blank text, sources over 1000 characters, translations over 4000 characters,
            // and pairs whose markers differ.
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(translation) ||
                source.Length > 1000 || translation.Length > 4000 ||
                !TranslationPolicy.SameMarkers(source, translation)) return false;
            lock (gate)
            {
                string existing;
                // Storing the same value again changes nothing and does not mark the cache dirty.
                if (values.TryGetValue(source, out existing) && existing == translation) return true;
                if (!values.ContainsKey(source))
                {
                    // A new source added at 8192 entries evicts the earliest inserted source and
                    // decrements its translation's count.
                    if (values.Count >= 8192)
                    {
                        string evicted = order.Dequeue();
                        AddTarget(evicted, values[evicted], -1);
                        values.Remove(evicted);
                    }
                    order.Enqueue(source);
                }
                // When a source is overwritten, it keeps its place in the order, and its old
                // translation's count is decremented.
                if (existing != null) AddTarget(source, existing, -1);
                values[source] = translation;
                AddTarget(source, translation, 1);
                dirty = true;
                return true;
            }
        }

        public void Load()
        {
            if (!File.Exists(path)) return;
            // Files over 16 MiB are refused before parsing.
            if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new InvalidDataException("Cache too large");
            // DTDs are prohibited and there is no resolver, so parsing never fetches external
            // entities.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 16 * 1024 * 1024
            };
            CacheDocument document;
            using (XmlReader reader = XmlReader.Create(path, settings))
                document = (CacheDocument)new XmlSerializer(typeof(CacheDocument)).Deserialize(reader);
            if (document.Version != 1 || document.Language != "fr" || document.Entries == null)
                throw new InvalidDataException("Unsupported cache format");
            // Entries go into a separate instance first, so Put's checks and limits apply. If
            // parsing or validation throws, the current contents stay untouched.
            PersistentTranslationCache loaded = new PersistentTranslationCache(path);
            foreach (CacheEntry entry in document.Entries)
                if (entry != null) loaded.Put(entry.Source, entry.Translation);
            lock (gate)
            {
                values.Clear();
                order.Clear();
                targets.Clear();
                // Copies the loaded order, values and counts across under the lock.
                foreach (string value in loaded.order)
                {
                    order.Enqueue(value);
                    values[value] = loaded.values[value];
                }
                foreach (KeyValuePair<string, int> target in loaded.targets) targets[target.Key] = target.Value;
                dirty = false;
            }
        }

        public void Save()
        {
            lock (gate)
            {
                if (!dirty) return;
                CacheDocument document = new CacheDocument();
                foreach (string source in order)
                    document.Entries.Add(new CacheEntry { Source = source, Translation = values[source] });
                // Creates the target directory if it does not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                string temp = path + ".tmp";
                // The document is written to a .tmp file first, as UTF-8 without a BOM. If writing
                // or swapping throws, the finally block deletes the temp file and dirty stays set,
                // so a later Save tries again.
                try
                {
                    using (XmlWriter writer = XmlWriter.Create(temp,
                        new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                        new XmlSerializer(typeof(CacheDocument)).Serialize(writer, document);
                    // File.Replace swaps the new file in and keeps the previous one as .bak. The
                    // first save moves the file into place instead.
                    if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
                    else File.Move(temp, path);
                    dirty = false;
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }
    }
}
