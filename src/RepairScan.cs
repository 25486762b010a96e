/*
 * Checks installed files against a manifest and restores the ones that fail from a media folder.
 * Scan hashes each listed file and returns the entries that are missing or differ. Fix confirms
 * the media has the same version and identical entries, then copies them through
 * PatchCore.ApplyValidated, calling PatchCore.Recover if anything throws. Both report progress
 * after each file and check cancellation between 1 MiB chunks.
 */
namespace LanvaVan {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Threading;

    public sealed class ScanProgress {
        public int Current;
        public int Total;
        public string File;
        public long Bytes;
        public long TotalBytes;
    }

    public static class RepairScan {
        public static Entry[] Scan(string root, Manifest manifest, CancellationToken cancel, Action<ScanProgress> progress) {
            long done = 0;
            long total = manifest.FILES.Sum(e => e.SIZE);
            var bad = new List<Entry>();
            int index = 0;
            foreach (var e in manifest.FILES) {
                cancel.ThrowIfCancellationRequested();
                string path = PatchCore.SafePath(root, e.PATH);
                bool valid = false;
                // A missing or wrong-sized file is marked bad unread, so Bytes advances only for
                // hashed files and can end below TotalBytes.
                if (File.Exists(path) && new FileInfo(path).Length == e.SIZE) {
                    using (var stream = File.OpenRead(path))
                    using (var sha = SHA256.Create()) {
                        byte[] buffer = new byte[1048576]; int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                            cancel.ThrowIfCancellationRequested();
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            done += read;
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // BitConverter yields uppercase hex pairs joined by hyphens, so stripping
                        // hyphens and uppercasing the manifest value makes the match
                        // case-insensitive.
                        valid = BitConverter.ToString(sha.Hash).Replace("-", "") == e.SHA256.ToUpperInvariant();
                    }
                }
                if (!valid) bad.Add(e);
                index++;
                progress(new ScanProgress { Current = index, Total = manifest.FILES.Length, File = e.PATH, Bytes = done, TotalBytes = total });
            }
            return bad.ToArray();
        }

        public static int Fix(string root, string media, Manifest manifest, Entry[] bad, CancellationToken cancel, Action<ScanProgress> progress) {
            Manifest m = TestChannel.Load(media, TestChannel.Config(media));
            if (m.VERSION != manifest.VERSION) throw new InvalidDataException("REPAIR_MEDIA_VERSION_MISMATCH");
            // ToDictionary throws if the media manifest repeats a PATH.
            var lookup = m.FILES.ToDictionary(e => e.PATH);
            // Every bad entry is checked against the media before anything is written, so a
            // mismatch aborts with no files touched.
            foreach (var e in bad) if (!lookup.ContainsKey(e.PATH) || lookup[e.PATH].SHA256 != e.SHA256 || lookup[e.PATH].SIZE != e.SIZE) throw new InvalidDataException("REPAIR_MEDIA_MISMATCH");
            var repair = new Manifest { FILES = bad };
            int done = 0; long bytes = 0;
            // The copy callback streams each media file into the path ApplyValidated supplies; on
            // any exception Recover runs and the exception is rethrown.
            try { return PatchCore.ApplyValidated(root, repair, (e, p) => { cancel.ThrowIfCancellationRequested(); using (var source = File.OpenRead(PatchCore.SafePath(media, e.PATH))) using (var target = File.Create(p)) { byte[] b = new byte[1048576]; int r; while ((r = source.Read(b, 0, b.Length)) > 0) { cancel.ThrowIfCancellationRequested(); target.Write(b, 0, r); bytes += r; } } progress(new ScanProgress { Current = ++done, Total = bad.Length, File = e.PATH, Bytes = bytes, TotalBytes = bad.Sum(x => x.SIZE) }); }, PatchCore.ClientRunning, (i, c) => cancel.ThrowIfCancellationRequested(), i => cancel.ThrowIfCancellationRequested()); }
            catch { PatchCore.Recover(root, PatchCore.ClientRunning); throw; }
        }
    }
}
