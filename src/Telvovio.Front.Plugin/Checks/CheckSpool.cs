/*
 * Keeps closed checks as JSON files, one per order id, in three subfolders of a root directory:
 * pending, sent and dead. TryAdd writes a new check into pending, ListPending returns pending
 * files in path order, and MarkSent or MarkDead move a pending file onward; a file that fails to
 * move stays in pending and is listed again. IsKnown looks in all three folders, so an order is
 * added only once while its file exists anywhere. Listing, moving, pruning and counting log or
 * absorb their IO errors, while TryAdd lets them propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telvovio.Front.Plugin.Logging;

namespace Telvovio.Front.Plugin.Checks
{
    /// <summary>
    /// File-per-check spool directory. One file per order ID means:
    ///  - write goes to a temp file and is then renamed into place
    ///  - iteration is ordered by filename (we use the order ID as filename)
    ///  - an order already present in any folder is never added twice
    ///
    /// Lifecycle: pending → sent or dead (move). Old sent files are pruned.
    /// </summary>
    internal sealed class CheckSpool
    {
        private readonly string _pending;
        private readonly string _sent;
        private readonly string _dead;
        private readonly IPluginLog _log;

        /// <summary>
        /// All three folders are created up front so the other methods can rely on them;
        /// CreateDirectory does nothing for a folder that already exists.
        /// </summary>
        public CheckSpool(string rootDir, IPluginLog log)
        {
            _log = log;
            _pending = Path.Combine(rootDir, "pending");
            _sent = Path.Combine(rootDir, "sent");
            _dead = Path.Combine(rootDir, "dead");
            Directory.CreateDirectory(_pending);
            Directory.CreateDirectory(_sent);
            Directory.CreateDirectory(_dead);
        }

        /// <summary>
        /// Looks in all three folders, so a check already sent or dead-lettered still counts as
        /// known; once PruneSent deletes its sent file, the same order id can be added again.
        /// </summary>
        public bool IsKnown(string orderId)
        {
            return File.Exists(PendingFile(orderId))
                || File.Exists(Path.Combine(_sent, FileName(orderId)))
                || File.Exists(Path.Combine(_dead, FileName(orderId)));
        }

        public bool TryAdd(string orderId, string json)
        {
            // The order id is used as the file name unchanged, so order abc becomes
            // pending/abc.json.
            if (IsKnown(orderId)) return false;
            // The ".tmp" name does not match the "*.json" pattern used for listing, so a
            // half-written file is never picked up; the rename then puts the complete file in
            // place.
            string tmp = PendingFile(orderId) + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, PendingFile(orderId));
            return true;
        }

        public IReadOnlyList<string> ListPending()
        {
            try
            {
                // All files share the pending folder, so sorting by full path orders them by order
                // id.
                return Directory
                    .GetFiles(_pending, "*.json")
                    .OrderBy(f => f)
                    .ToList();
            }
            catch (Exception e)
            {
                _log.Warn("[checks] spool listing failed: " + e.Message);
                // An empty list is returned on error, so the caller sees no pending work rather
                // than an exception.
                return new List<string>();
            }
        }

        public void MarkSent(string pendingFile)
        {
            MoveTo(pendingFile, _sent);
        }

        public void MarkDead(string pendingFile)
        {
            MoveTo(pendingFile, _dead);
        }

        public void PruneSent(TimeSpan maxAge)
        {
            try
            {
                // Age is judged by last write time: with maxAge of 7 days, a sent file last
                // written 8 days ago is deleted and one written 6 days ago stays.
                DateTime cutoff = DateTime.UtcNow - maxAge;
                foreach (string path in Directory.GetFiles(_sent, "*.json"))
                {
                    if (File.GetLastWriteTimeUtc(path) < cutoff)
                    {
                        // One failing delete ends the loop through the catch below; the remaining
                        // old files wait for the next prune.
                        File.Delete(path);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Warn("[checks] sent prune failed: " + e.Message);
            }
        }

        public int CountPending() => CountSafe(_pending);
        public int CountDead() => CountSafe(_dead);
        public object Status() => new
        {
            pending = CountSafe(_pending),
            sent = CountSafe(_sent),
            dead = CountSafe(_dead),
        };

        private void MoveTo(string pendingFile, string targetDir)
        {
            try
            {
                string dest = Path.Combine(targetDir, Path.GetFileName(pendingFile));
                // An existing file of the same name in the target is deleted first, since
                // File.Move does not overwrite.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(pendingFile, dest);
            }
            catch (Exception e)
            {
                _log.Warn($"[checks] spool move failed for {Path.GetFileName(pendingFile)}: {e.Message}");
            }
        }

        private static string FileName(string orderId) => orderId + ".json";
        private string PendingFile(string orderId) => Path.Combine(_pending, FileName(orderId));

        /// <summary>
        /// Returns -1 when the folder cannot be read, so a failure is told apart from a real count
        /// of 0.
        /// </summary>
        private static int CountSafe(string dir)
        {
            try { return Directory.GetFiles(dir, "*.json").Length; }
            catch (Exception) { return -1; }
        }
    }
}
