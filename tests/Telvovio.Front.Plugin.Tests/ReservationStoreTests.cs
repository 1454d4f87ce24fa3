/*
 * Tests the local reservation mirror's rules directly on a ReservationStore that keeps its file in
 * a fresh temp folder. ApplyBatch takes rows, the batch cursor and a replaceAll flag, and the
 * tests check how rows are keyed and looked up, how revisions and the cursor move, how replaceAll
 * resets, how Prune ages rows out and how a new instance reloads from the file. The folder is
 * deleted recursively when each test is disposed.
 */
using System;
using System.IO;
using System.Linq;
using Resto.Front.Api;
using Telvovio.Front.Plugin.Logging;
using Telvovio.Front.Plugin.Reservations;
using Xunit;

namespace Telvovio.Front.Plugin.Tests
{
    /// <summary>The mirror's rules (job 4): keys, revisions, replaceAll, the cursor, retention and the file.</summary>
    public class ReservationStoreTests : IDisposable
    {
        /// <summary>
        /// The same reserve ref is later sent in lower case without dashes, to show that both
        /// spellings reach one row.
        /// </summary>
        private const string Ref = "E5000000-0000-4000-8000-000000000001";
        private static readonly DateTimeOffset Now = new DateTimeOffset(2026, 12, 11, 12, 0, 0, TimeSpan.Zero);
        /// <summary>
        /// Each test instance gets its own folder, so stores from different tests never share a
        /// file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "telvovio-store-" + Guid.NewGuid().ToString("N"));

        private ReservationStore NewStore()
        {
            PluginContext.Log = new FrontLog();
            return new ReservationStore(_dir, new PluginContextLog());
        }

        private static ReservationTerms Row(string reserveRef, string code, long revision, int percent = 10)
        {
            return new ReservationTerms { PosReserveRef = reserveRef, ReservationCode = code, Revision = revision, DiscountPercent = percent };
        }

        [Fact]
        public void KeysByReserveRefElseByCodeAndSkipsRowsWithNeither()
        {
            var store = NewStore();
            // The first row is keyed by its reserve ref and the second by code "br-2"; the third
            // has the empty GUID as ref and a blank code, and it is not kept.
            store.ApplyBatch(new[] { Row(Ref, "BR-1", 1), Row(null, "br-2", 1), Row(Guid.Empty.ToString(), " ", 1) }, 1, false);
            // The same ref in another spelling, at revision 2, replaces the BR-1 row, changing its
            // code to BR-1B and its percent to 20, so the count stays 2.
            store.ApplyBatch(new[] { Row(Ref.ToLowerInvariant().Replace("-", ""), "BR-1B", 2, 20) }, 2, false);

            Assert.Equal(2, store.All().Count);
            // When a ref and a code are both given, the ref wins: the lookup returns the ref's row
            // (20%) rather than the row for BR-2.
            Assert.Equal(20, store.Find(Ref, "BR-2").DiscountPercent);
            // The code lookup ignores the trailing space and the case.
            Assert.Equal("br-2", store.Find(Guid.Empty.ToString(), "BR-2 ").ReservationCode);
            Assert.Equal(20, store.Find(null, "br-1b").DiscountPercent);
            // The row's old code BR-1 no longer finds it once the code has changed.
            Assert.Null(store.Find(null, "BR-1"));
        }

        [Fact]
        public void LowerRevisionNeverReplacesAHigherOneAndTheCursorOnlyRises()
        {
            var store = NewStore();
            store.ApplyBatch(new[] { Row(null, "BR-1", 5, 10) }, 7, false);
            // Row revision 4 is lower than the stored 5, so 99% is ignored, and the batch cursor 3
            // below 7 leaves the cursor at 7.
            store.ApplyBatch(new[] { Row(null, "BR-1", 4, 99) }, 3, false);
            Assert.Equal(10, store.Find(null, "BR-1").DiscountPercent);
            Assert.Equal(7, store.Revision);

            // An equal revision 5 does replace the row, giving 30%, and cursor 8 raises the
            // store's revision.
            store.ApplyBatch(new[] { Row(null, "BR-1", 5, 30) }, 8, false);
            Assert.Equal(30, store.Find(null, "BR-1").DiscountPercent);
            Assert.Equal(8, store.Revision);
        }

        [Fact]
        public void ReplaceAllDropsEveryRowAndTheCursorFirst()
        {
            var store = NewStore();
            store.ApplyBatch(new[] { Row(null, "BR-1", 9), Row(null, "BR-2", 9) }, 9, false);
            // With replaceAll the old rows and cursor are dropped first, so the cursor falls from
            // 9 to 2 and only the new BR-2 row remains.
            store.ApplyBatch(new[] { Row(null, "BR-2", 2) }, 2, true);

            Assert.Equal(new[] { "BR-2" }, store.All().Select(t => t.ReservationCode));
            Assert.Equal(2, store.Revision);
        }

        [Fact]
        public void PruneDropsRowsWhoseWindowEndedLongerAgoThanTheRetention()
        {
            var store = NewStore();
            store.ApplyBatch(new[]
            {
                new ReservationTerms { ReservationCode = "OLD", ValidTo = Now.AddDays(-8) },
                new ReservationTerms { ReservationCode = "RECENT", ValidTo = Now.AddDays(-6) },
                new ReservationTerms { ReservationCode = "STILL-VALID", ValidTo = Now.AddDays(-1), UpdatedAt = Now.AddDays(-30) },
                new ReservationTerms { ReservationCode = "OLD-UPDATE", UpdatedAt = Now.AddDays(-8) },
                new ReservationTerms { ReservationCode = "NO-DATES" },
            }, 1, false);

            // With 7 days of retention, OLD (window ended 8 days ago) and OLD-UPDATE (no validTo,
            // updated 8 days ago) are pruned, giving the count 2; STILL-VALID survives its
            // 30-day-old update because validTo decides, and NO-DATES has nothing to age out on.
            Assert.Equal(2, store.Prune(TimeSpan.FromDays(7), Now));
            Assert.Equal(new[] { "NO-DATES", "RECENT", "STILL-VALID" }, store.All().Select(t => t.ReservationCode).OrderBy(c => c));
        }

        [Fact]
        public void ANewInstanceReloadsRowsAndCursorFromTheFile()
        {
            // The first store is discarded straight away, so the data can only reach the second
            // instance through the file it wrote.
            NewStore().ApplyBatch(new[] { Row(Ref, "BR-1", 3) }, 3, false);

            var reloaded = NewStore();
            Assert.Equal(3, reloaded.Revision);
            Assert.Equal("BR-1", reloaded.Find(Ref, null).ReservationCode);

            // Clear empties the file as well: fresh instances see no rows and a revision of 0.
            reloaded.Clear();
            Assert.Empty(NewStore().All());
            Assert.Equal(0, NewStore().Revision);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }
    }
}
