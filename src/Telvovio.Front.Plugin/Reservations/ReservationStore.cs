using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telvovio.Front.Plugin.Logging;
using Newtonsoft.Json;

namespace Telvovio.Front.Plugin.Reservations
{
    /// <summary>
    /// The local mirror of reservation terms, one row per key: the reserve reference
    /// (<see cref="ReservationTerms.RefKey"/>), else the reservation code. Persisted to one JSON file
    /// (written to a temp file, then renamed into place) and reloaded on construction, together with
    /// the sync cursor.
    /// </summary>
    internal sealed class ReservationStore
    {
        private readonly string _file;
        private readonly IPluginLog _log;
        private readonly object _gate = new object();
        private readonly Dictionary<string, ReservationTerms> _rows = new Dictionary<string, ReservationTerms>();
        /// <summary>
        /// The sync cursor. It is saved with the rows and is reset to 0 only by a replacing batch.
        /// </summary>
        private long _revision;

        public ReservationStore(string dir, IPluginLog log)
        {
            _log = log;
            Directory.CreateDirectory(dir);
            _file = Path.Combine(dir, "reservations.json");
            // Load runs before any other member can reach the store, so it takes no lock.
            Load();
        }

        /// <summary>The sync cursor: the highest revision the backend has handed over.</summary>
        public long Revision
        {
            get { lock (_gate) return _revision; }
        }

        public List<ReservationTerms> All()
        {
            lock (_gate) return _rows.Values.ToList();
        }

        /// <summary>The terms for a reserve reference, else for a reservation code; null when neither holds.</summary>
        public ReservationTerms? Find(string? posReserveRef, string? reservationCode)
        {
            string? refKey = ReservationTerms.NormalizeRef(posReserveRef);
            string? code = ReservationTerms.NormalizeCode(reservationCode);
            lock (_gate)
            {
                if (refKey != null && _rows.TryGetValue("ref:" + refKey, out var byRef))
                {
                    return byRef;
                }
                // The scan checks every held row, so a row stored under its reference is still
                // found by its code. When several rows share a code, the first in dictionary order
                // wins.
                return code == null ? null : _rows.Values.FirstOrDefault(t => t.CodeKey == code);
            }
        }

        /// <summary>
        /// Folds rows in: a row replaces the one held under its key unless it carries a lower revision;
        /// a row with neither reference nor code is skipped. <paramref name="replaceAll"/> drops every row
        /// and the cursor first. The cursor becomes the higher of itself and <paramref name="revision"/>.
        /// </summary>
        public void ApplyBatch(IEnumerable<ReservationTerms> rows, long revision, bool replaceAll)
        {
            lock (_gate)
            {
                if (replaceAll)
                {
                    _rows.Clear();
                    _revision = 0;
                }
                // The in-memory rows change before Save runs, so an IO exception from Save leaves
                // memory ahead of the file.
                int skipped = Fold(rows);
                if (skipped > 0)
                {
                    _log.Warn($"[mirror] skipped {skipped} reservation(s) with neither posReserveRef nor reservationCode");
                }
                // A batch with a lower revision never moves the cursor back. For example, cursor
                // 40 and batch revision 35 leave 40. Only replaceAll lowers the cursor, by
                // resetting it to 0 first.
                _revision = Math.Max(_revision, revision);
                Save();
            }
        }

        /// <summary>Drops rows whose discount window (validTo, else updatedAt) ended longer ago than the retention.</summary>
        public int Prune(TimeSpan retention, DateTimeOffset now)
        {
            lock (_gate)
            {
                // A row with neither ValidTo nor UpdatedAt compares false against a date, so it is
                // never pruned. With a 7-day retention, a validTo 10 days ago is dropped.
                var expired = _rows.Where(kv => (kv.Value.ValidTo ?? kv.Value.UpdatedAt) < now - retention).Select(kv => kv.Key).ToList();
                if (expired.Count > 0)
                {
                    expired.ForEach(k => _rows.Remove(k));
                    Save();
                }
                return expired.Count;
            }
        }

        public void Clear()
        {
            // This resets the rows and the cursor to 0 and writes the empty file, so the next sync
            // starts from cursor 0.
            ApplyBatch(new ReservationTerms[0], 0, true);
        }

        public object Status()
        {
            lock (_gate) return new { records = _rows.Count, revision = _revision, file = _file };
        }

        private int Fold(IEnumerable<ReservationTerms> rows)
        {
            int skipped = 0;
            foreach (var row in rows)
            {
                // A reference always wins over a code. A reservation that arrives once with a
                // reference and once with only its code occupies two keys.
                string? key = row.RefKey != null ? "ref:" + row.RefKey : row.CodeKey != null ? "code:" + row.CodeKey : null;
                if (key == null)
                {
                    skipped++;
                }
                else if (!_rows.TryGetValue(key, out var held) || row.Revision >= held.Revision)
                {
                    _rows[key] = row;
                }
            }
            return skipped;
        }

        private void Load()
        {
            if (!File.Exists(_file))
            {
                return;
            }
            try
            {
                var saved = JsonConvert.DeserializeObject<Saved>(File.ReadAllText(_file));
                // Duplicate keys in the file keep the highest revision. The cursor is taken as
                // saved, not recomputed from the rows.
                Fold(saved?.Reservations ?? new List<ReservationTerms>());
                _revision = saved?.Revision ?? 0;
            }
            catch (Exception e)
            {
                // On any read or parse failure the store stays empty with cursor 0, so the next
                // sync asks from 0.
                _log.Warn($"[mirror] store file {_file} unreadable, starting empty: {e.Message}");
            }
        }

        private void Save()
        {
            string tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(new Saved { Revision = _revision, Reservations = _rows.Values.ToList() }));
            // File.Move does not overwrite an existing target, so the old file goes first. A crash
            // between the two steps leaves only the .tmp file, which Load ignores.
            if (File.Exists(_file)) File.Delete(_file);
            File.Move(tmp, _file);
        }

        private sealed class Saved
        {
            [JsonProperty("revision")] public long Revision { get; set; }
            [JsonProperty("reservations")] public List<ReservationTerms> Reservations { get; set; }
        }
    }
}
