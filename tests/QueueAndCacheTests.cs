/*
 * Unit tests of the pacing, priority and capacity rules of TranslationQueue, of the validation,
 * eviction and file handling of PersistentTranslationCache, and of Plugin.ReadCsv. Every queue
 * call is given the current time, built from a fixed UTC start plus a number of seconds, so pauses
 * and deadlines can be checked to the second. The cache tests each work in a new temp folder that
 * Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ValheimModsFrench.Tests
{
    public sealed class TranslationQueueTests
    {
        private static readonly DateTime T0 = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static DateTime At(double seconds) => T0.AddSeconds(seconds);

        [Fact]
        public void OneRequestAtATimeAtLeastThreeSecondsApart()
        {
            var queue = new TranslationQueue();
            queue.Enqueue("a", At(0));
            queue.Enqueue("b", At(0));
            Assert.Equal("a", queue.Take(At(0)));
            // While a is unanswered nothing else is handed out, even ten seconds later.
            Assert.Null(queue.Take(At(10)));
            Assert.Equal(TranslationCompletion.Translated, queue.Complete("a", "A", At(0), At(1), TranslationFailureKind.None));
            // a was taken at 0 s and answered at 1 s; b is refused at 2.9 s and given at 3 s, so
            // the three seconds run from when a was taken and not from its answer, which would
            // have meant 4 s.
            Assert.Null(queue.Take(At(2.9)));
            Assert.Equal("b", queue.Take(At(3)));
            Assert.Equal("A", queue.Get("a"));
            // A text that already has a translation is not queued again.
            Assert.False(queue.Enqueue("a", At(4)));
        }

        [Fact]
        public void VisibleTextsGoFirstButWaitingOnesAreNotStarved()
        {
            var queue = new TranslationQueue();
            queue.Enqueue("waiting", At(0));
            queue.SetVisible(new[] { "v1", "v2", "v3", "v4", "v5" }, At(0));
            var order = Enumerable.Range(0, 6).Select(i =>
            {
                var source = queue.Take(At(i * 3));
                queue.Complete(source, source + "!", At(i * 3), At(i * 3), TranslationFailureKind.None);
                return source;
            }).ToArray();
            // Takes come every 3 s, from 0 to 15 s; the waiting text, queued before the visible
            // ones, gets the fifth turn at 12 s, ahead of v5, so visible texts go first without
            // holding it back for good.
            Assert.Equal(new[] { "v1", "v2", "v3", "v4", "waiting", "v5" }, order);
        }

        [Fact]
        public void SixSuccessesInARowPauseTwentySeconds()
        {
            var queue = new TranslationQueue();
            for (var i = 0; i < 6; i++)
            {
                queue.Enqueue("t" + i, At(i * 3));
                queue.Take(At(i * 3));
                queue.Complete("t" + i, "f" + i, At(i * 3), At(i * 3), TranslationFailureKind.None);
            }
            // Six requests taken and answered at 0, 3, up to 15 s all succeed, and right after the
            // sixth the queue reports a 20-second pause.
            Assert.Equal(20, queue.PauseSeconds(At(15)));
        }

        [Theory]
        [InlineData(TranslationFailureKind.Transient, 60)]
        [InlineData(TranslationFailureKind.InvalidResponse, 60)]
        [InlineData(TranslationFailureKind.Unavailable, 300)]
        [InlineData(TranslationFailureKind.AccessDenied, 600)]
        public void FailuresPauseByKindAndRetryAfterTwoMinutes(TranslationFailureKind kind, int pause)
        {
            var queue = new TranslationQueue();
            queue.Enqueue("a", At(0));
            queue.Take(At(0));
            // A null translation with a failure kind schedules a retry instead of dropping the
            // text.
            Assert.Equal(TranslationCompletion.RetryScheduled, queue.Complete("a", null, At(0), At(1), kind));
            Assert.Equal(pause, queue.PauseSeconds(At(1)));
            // The failure came at 1 s: at 100 s, 99 s later, the text can't be queued again, and
            // at 121 s, 120 s later, it can.
            Assert.False(queue.Enqueue("a", At(100)));
            Assert.True(queue.Enqueue("a", At(121)));
        }

        [Fact]
        public void EveryThirdFailurePausesFiveMinutesButUnavailableIsNotCounted()
        {
            var queue = new TranslationQueue();
            var now = 0.0;
            foreach (var kind in new[] { TranslationFailureKind.Transient, TranslationFailureKind.Unavailable,
                TranslationFailureKind.Transient, TranslationFailureKind.Transient })
            {
                // Steps of 301 s let every earlier pause, at most 300 s, run out, so each request
                // is taken at once; failures come at 301, 602, 903 and 1204 s.
                now += 301;
                queue.Enqueue("t" + now, At(now));
                queue.Take(At(now));
                queue.Complete("t" + now, null, At(now), At(now), kind);
            }
            // Counting only the Transient failures, the one at 1204 s is the third and gives 300 s
            // rather than the 60 s of a lone Transient failure; had Unavailable counted, the third
            // would have been at 903 s.
            Assert.Equal(300, queue.PauseSeconds(At(now)));
        }

        [Fact]
        public void AResultAfterTheDeadlineIsIgnored()
        {
            var queue = new TranslationQueue();
            queue.Enqueue("a", At(0));
            queue.Take(At(0));
            // With a still unanswered at 45 s, Take hands out nothing and a 60-second pause is in
            // place.
            Assert.Null(queue.Take(At(45)));
            Assert.Equal(60, queue.PauseSeconds(At(45)));
            // The late answer at 46 s is dropped and nothing is stored for a.
            Assert.Equal(TranslationCompletion.Ignored, queue.Complete("a", "A", At(0), At(46), TranslationFailureKind.None));
            Assert.Null(queue.Get("a"));
        }

        [Fact]
        public void AlreadyTranslatedAndUntranslatableTextsAreNotAskedAgain()
        {
            var queue = new TranslationQueue();
            queue.Enqueue("Déjà", At(0));
            queue.Take(At(0));
            Assert.Equal(TranslationCompletion.AlreadyTranslated, queue.Complete("Déjà", null, At(0), At(0), TranslationFailureKind.AlreadyTranslated));
            // An AlreadyTranslated answer stores the source as its own translation.
            Assert.Equal("Déjà", queue.Get("Déjà"));
            queue.Enqueue("xx", At(3));
            queue.Take(At(3));
            Assert.Equal(TranslationCompletion.Skipped, queue.Complete("xx", null, At(3), At(3), TranslationFailureKind.NotTranslatable));
            // A NotTranslatable text is refused for good, even 597 s later.
            Assert.False(queue.Enqueue("xx", At(600)));
            // Neither outcome starts a pause: at 6 s, three seconds after the last request, the
            // pause is 0.
            Assert.Equal(0, queue.PauseSeconds(At(6)));
        }

        [Fact]
        public void ASuccessThatLosesAMarkerIsAFailure()
        {
            var queue = new TranslationQueue();
            queue.Enqueue("Deal {0}", At(0));
            queue.Take(At(0));
            // The answer drops the {0} marker, so even with no failure kind given it counts as a
            // failure and is retried.
            Assert.Equal(TranslationCompletion.RetryScheduled, queue.Complete("Deal {0}", "Inflige", At(0), At(0), TranslationFailureKind.None));
        }

        [Fact]
        public void OnlyVisibleTextsUseTheLastSlotsAndEvictTheNewestWaiting()
        {
            var queue = new TranslationQueue();
            // A text of only whitespace is not queued.
            Assert.False(queue.Enqueue(" ", At(0)));
            // Ordinary texts fill 448 slots, and the 449th is refused.
            for (var i = 0; i < 448; i++) Assert.True(queue.Enqueue("w" + i, At(0)));
            Assert.False(queue.Enqueue("late", At(0)));
            // Visible texts, marked by the third argument, may also use the last 64 slots, 512 in
            // all.
            for (var i = 0; i < 64; i++) Assert.True(queue.Enqueue("v" + i, At(0), true));
            // With all 512 slots full, another visible text still gets in by evicting the newest
            // waiting text, w447, so the count stays 512.
            Assert.True(queue.Enqueue("urgent", At(0), true));
            Assert.Equal(512, queue.PendingCount);
            // The evicted w447 can come back as a visible text.
            Assert.True(queue.Enqueue("w447", At(0), true));
        }
    }

    public sealed class PersistentTranslationCacheTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "vmf-cache-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The cache subfolder is never created by the test, so Save must create it.
        /// </summary>
        private string File_ => Path.Combine(folder, "cache", "fr.xml");
        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        [Fact]
        public void InvalidPairsAreRefusedAndSharedTranslationsCounted()
        {
            var cache = new PersistentTranslationCache(File_);
            // A translation that drops the {0} marker is refused, and so is a source of 1001
            // characters.
            Assert.False(cache.Put("Deal {0}", "Inflige"));
            Assert.False(cache.Put(new string('a', 1001), "a"));
            // A pair whose translation equals its source is stored but not counted as a known
            // translation.
            Assert.True(cache.Put("Same", "Same"));
            Assert.False(cache.IsKnownTranslation("Same"));
            cache.Put("a", "X");
            cache.Put("b", "X");
            // Known translations are counted per source: after a moves to Y, X is still b's
            // translation, and only once b moves to Z does X stop being known.
            cache.Put("a", "Y");
            Assert.True(cache.IsKnownTranslation("X"));
            cache.Put("b", "Z");
            Assert.False(cache.IsKnownTranslation("X"));
        }

        [Fact]
        public void TheOldestSourceIsEvictedPastTheLimit()
        {
            var cache = new PersistentTranslationCache(File_);
            // 8193 entries, s0 to s8192, go into a cache that holds 8192, so the first one put,
            // s0, is evicted together with its translation t0, and the newest is kept.
            for (var i = 0; i <= 8192; i++) cache.Put("s" + i, "t" + i);
            Assert.Equal(8192, cache.Count);
            Assert.Null(cache.Get("s0"));
            Assert.False(cache.IsKnownTranslation("t0"));
            Assert.Equal("t8192", cache.Get("s8192"));
        }

        [Fact]
        public void SavedEntriesLoadBackAndABadFileLeavesTheCacheAsItWas()
        {
            var cache = new PersistentTranslationCache(File_);
            cache.Put("Mist Cloak", "Cape de brume");
            cache.Save();
            cache.Put("Forge", "Forge FR");
            // The second Save keeps the previous file as fr.xml.bak.
            cache.Save();
            Assert.True(File.Exists(File_ + ".bak"));
            // A second cache on the same file reads back what the first one saved.
            var loaded = new PersistentTranslationCache(File_);
            loaded.Load();
            Assert.Equal("Forge FR", loaded.Get("Forge"));
            // A file whose Language element is not fr is refused with InvalidDataException.
            File.WriteAllText(File_, File.ReadAllText(File_).Replace("<Language>fr</Language>", "<Language>de</Language>"));
            Assert.Throws<InvalidDataException>(() => loaded.Load());
            // Truncated XML fails with InvalidOperationException or a subclass of it.
            File.WriteAllText(File_, "<CacheDocument><Entries>");
            Assert.ThrowsAny<InvalidOperationException>(() => loaded.Load());
            // Neither failed Load changed what the earlier successful Load put in memory.
            Assert.Equal("Cape de brume", loaded.Get("Mist Cloak"));
        }
    }

    public sealed class CsvTests
    {
        [Fact]
        public void QuotedFieldsKeepCommasQuotesAndLineBreaks()
        {
            // The header, a record whose quoted field holds a comma, doubled quotes and a CRLF,
            // and a last row after a bare LF with no line break after it make three rows.
            var rows = Plugin.ReadCsv("key,English\r\nmsg,\"Hail, \"\"traveller\"\"\r\nwelcome\"\nlast,row");
            Assert.Equal(3, rows.Count);
            Assert.Equal(new[] { "msg", "Hail, \"traveller\"\r\nwelcome" }, rows[1]);
            Assert.Equal(new[] { "last", "row" }, rows[2]);
            // A final line break adds no empty row.
            Assert.Single(Plugin.ReadCsv("a,b\r\n"));
        }
    }
}
