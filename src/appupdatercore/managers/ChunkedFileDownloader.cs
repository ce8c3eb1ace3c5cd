/*
 * Downloads a patch file in chunks, each fetched from its own URL and checked against its own
 * hash, and reuses a file left by an earlier attempt. Download opens or creates the target and
 * sets its size. It then hashes every chunk already on disk and queues only the chunks that fail
 * to the thread pool, with at most five in flight. Each worker writes its response into the shared
 * FileStream at the chunk's offset under _fileLock and raises Progress. Download then waits on the
 * per-chunk events and hashes the downloaded chunks again. The static Validate runs the same
 * per-chunk hash over a file opened elsewhere and stores each result in the build's chunk Valid
 * flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Threading;
using appupdatercore.models;
using appupdatercore.utility;
using appupdatercommon.utilities;

namespace appupdatercore.managers
{
    /// <summary>
    /// Chunk i starts at the sum of the sizes of chunks 0 to i-1, so the chunk table alone fixes
    /// the file layout.
    /// </summary>
    class ChunkedFileDownloader
    {
        /// <summary>
        /// Caps how many DownloadChunk work items Download keeps queued at once; Download blocks on
        /// a finished chunk before it queues a sixth.
        /// </summary>
        private static readonly int MAX_CONCURRENT_DOWNLOADS = 5;

        private readonly BuildIdentifier _build;
        /// <summary>
        /// Supplies chunk sizes, signatures and URLs. Its per-chunk Valid flags are written here
        /// and read by UpdateProgress and by callers after Download.
        /// </summary>
        private readonly BuildUpdateRecord _updateRecord;

        private readonly string _filename;
        /// <summary>
        /// True unless the setting parses as false; the constructor works out the value.
        /// </summary>
        private readonly bool _noCache;

        /// <summary>
        /// We have to lock on the file handle
        /// </summary>
        private readonly object _fileLock;
        /// <summary>
        /// Built by Download and read by UpdateProgress on worker threads, so both sides touch it
        /// under _fileLock. It stays null until Download runs.
        /// </summary>
        private List<ChunkObject> _allChunks;

        public event DownloadStatusEventHandler Progress;

        /// <summary>
        /// Constructor based on a build Identifier 
        /// </summary>
        /// <param name="build">A build identifier</param>
        public ChunkedFileDownloader(BuildIdentifier build, IWebProxy proxy)
            : this(build, build.UpdateRecord, proxy)
        {
        }

        public ChunkedFileDownloader(BuildIdentifier build, BuildUpdateRecord updateRecord, IWebProxy proxy)
        {
            _build = build;
            _updateRecord = updateRecord;

            // Plain string concatenation, so any path separator has to come from the string the
            // folder method returns.
            _filename = BuildUpdateManager.GetRootDownloadFolder() + _updateRecord.PatchFilename;
            _fileLock = new object();

            bool noCache;
            bool ok = bool.TryParse(SettingsManager.Instance.Value("largefile.webclient.use.nocache.header"),
                                   out noCache);
            // Worked cases: the setting "false" gives ok=true and noCache=false, so _noCache is
            // false. A missing setting makes Value return the key name itself, TryParse fails, ok
            // is false and _noCache is true. Garbled text behaves the same way.
            _noCache = !ok || noCache;

            Logger.Instance.Info("ChunkedFileDownloader: build(" + _build.ID + ") filename(" + _filename + ")");
        }

        /// <summary>
        /// Runs on download worker threads after each buffer is written. It reports the total bytes
        /// done across all chunks against the file size.
        /// </summary>
        private void UpdateProgress()
        {
            // Copies the delegate to a local first, so a handler removed after the null check
            // cannot cause a null invoke.
            var progress = Progress;
            if (null == progress) return;

            var status = new DownloadStatusInfo(_build);

            status.TotalBytesToDownload = _updateRecord.FileSize;
            status.TotalBytesDownloaded = 0;
            lock (_fileLock)
            {
                // Returns without raising the event if Download has not built the chunk list yet.
                if (_allChunks == null) return;
                foreach (var chunkObject in _allChunks)
                {
                    // A chunk already marked valid counts at full size; any other chunk counts the
                    // bytes written so far. Example: sizes 1000 and 1000, chunk 0 valid, chunk 1
                    // with 300 written, gives 1300 of 2000.
                    if (_updateRecord.Chunks[chunkObject.Index].Valid)
                    {
                        status.TotalBytesDownloaded += _updateRecord.Chunks[chunkObject.Index].Size;
                    }
                    else
                    {
                        status.TotalBytesDownloaded += chunkObject.Downloaded;
                    }
                }
            }
            // Raised outside the lock and on the worker thread that wrote the data, so handlers
            // must marshal to a UI thread themselves.
            progress.Invoke(status);
        }

        /// <summary>
        /// Determines if the file downloaded is valid by checking the 
        /// partial hashes it is composed of.
        /// </summary>
        /// <returns>Bool indicating if the data in the file was valid</returns>
        public static bool Validate(BuildIdentifier build, FileStream lockedFile, object locker)
        {
            if (build == null) return false;
            if (lockedFile == null) return false;
            try
            {
                // Validation has side effects. After running this for loop, all of the
                // build.UpdateRecord.Chunks[].Valid entries are true or false
                // indicating their validity status.
                for (int i=0; i<build.UpdateRecord.Chunks.Length; ++i)
                {
                    build.UpdateRecord.Chunks[i].Valid = ValidateChunk(build.UpdateRecord, lockedFile, locker, i);
                }

                // Having performed all of the various aforementioned activities,
                // validate each of the chunks[]
                for (int i=0; i<build.UpdateRecord.Chunks.Length; ++i)
                {
                    if (!build.UpdateRecord.Chunks[i].Valid)
                        return false;
                }
                // And also validate the length of the file itself.
                return lockedFile.Length == build.UpdateRecord.FileSize;
            }
            catch (Exception e)
            {
                // Any exception, including a failed read, is logged and turned into false. Flags
                // already set earlier in the loop stay as they are.
                Logger.Instance.Error("ChunkedFileDownloader.Validate failed on build(" + build.ID + ") " + e);
                return false;
            }
        }

        /// <summary>
        /// Returns whether chunk iChunk's bytes on disk hash to its signature. An out-of-range
        /// index, a null argument or no readable bytes gives false rather than an exception.
        /// </summary>
        private static bool ValidateChunk(BuildUpdateRecord updateRecord, FileStream file, object locker, int iChunk)
        {
            if (updateRecord == null) return false;
            if (file == null) return false;
            if (iChunk < 0 || iChunk >= updateRecord.Chunks.Length) return false;

            byte[] data = new byte[updateRecord.Chunks[iChunk].Size];
            long iStart = GetChunkPosition(updateRecord, iChunk);

            int count; // The actual number of bytes read. May be less than data.Length
            // Seek and Read must run as one step, because every worker shares this FileStream and
            // its position.
            lock (locker)
            {
                file.Seek(iStart, SeekOrigin.Begin);
                count = file.Read(data, 0, data.Length);
            }

            if (count <= 0) return false;
            // A short read at end of file trims the buffer, so the hash covers only the bytes
            // present. Example: a 1000-byte chunk with 600 bytes on disk is hashed as 600 bytes,
            // which should not match its signature.
            if (count < data.Length)
            {
                var copy = new byte[count];
                Array.Copy(data, copy, count);
                data = copy;
            }

            return SignatureUtility.ValidateFileHash(data, updateRecord.Chunks[iChunk].Signature);
        }

        /// <summary>
        /// Example: chunk sizes 1000, 1000 and 400 put chunk 2 at position 2000. The sum is
        /// recomputed on every call.
        /// </summary>
        private static long GetChunkPosition(BuildUpdateRecord updateRecord, int iChunk)
        {
            long iStart = 0;
            for (int i = 0; i < iChunk; ++i) iStart += updateRecord.Chunks[i].Size;
            return iStart;
        }

        /// <summary>
        /// Performs the downloading of the file.
        /// </summary>
        /// <returns>Bool indicating if the file was correctly downloaded or not</returns>
        public bool Download()
        {
            // Returns true only when every chunk hashes correctly at the end. Valid chunks from an
            // earlier run are kept, and every failure path logs and returns false.
            try
            {
                // Checked before the file is opened, which would follow a link
                var existing = new FileInfo(_filename);
                if (existing.Exists && FileSystemHelper.IsSymLink(existing))
                {
                    Logger.Instance.Error("ChunkedFileDownloader is refusing to download into the file(" + (_filename??"<null>") + ") since it contains a reparse point (probable symlink)");
                    return false;
                }
                // OpenOrCreate keeps existing bytes, which makes resuming possible. FileShare.Read
                // lets other readers open the file while writes go on.
                using (var file = new FileStream(_filename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
                {
                    // Sets the file to the expected size before anything is hashed or written.
                    // Every chunk's range then lies inside the file, and a longer leftover file
                    // loses its tail.
                    file.SetLength(_updateRecord.FileSize);

                    // Find all chunks that need re-downloading
                    _allChunks = new List<ChunkObject>();
                    for (int i = 0; i < _updateRecord.Chunks.Length; ++i)
                    {
                        // This first pass over existing content decides which chunks need a
                        // download. Chunks that already match start with Downloaded equal to their
                        // full size, so progress counts them at once.
                        _updateRecord.Chunks[i].Valid = ValidateChunk(_updateRecord, file, _fileLock, i);

                        var chunk = new ChunkObject
                        {
                            Event = new AutoResetEvent(false),
                            Url = _updateRecord.GetChunkUrl(i),
                            Position = GetChunkPosition(_updateRecord, i),
                            Index = i,
                            File = file,
                            Downloaded = (_updateRecord.Chunks[i].Valid? _updateRecord.Chunks[i].Size : 0),
                        };
                        lock (_fileLock)
                        {
                            _allChunks.Add(chunk);
                        }
                    }

                    // Chunks queued whose completion events have not yet been consumed. List order
                    // must match the handle array built from it.
                    var requested = new List<ChunkObject>();
                    foreach (var chunk in _allChunks)
                    {
                        if (!_updateRecord.Chunks[chunk.Index].Valid)
                        {
                            if (requested.Count >= MAX_CONCURRENT_DOWNLOADS)
                            {
                                // WaitAny returns the array index of a signalled event, and that
                                // index is the same position in requested. The AutoResetEvent
                                // resets on this wait, so that chunk is removed from the list and
                                // not waited on again.
                                int iWaitHandle = WaitHandle.WaitAny(GetWaitHandleArray(requested));
                                if (iWaitHandle >= 128) iWaitHandle -= 128;
                                requested.RemoveAt(iWaitHandle);
                            }
                            requested.Add(chunk);
                            // DownloadChunk sets the chunk's event in a finally block, so every
                            // queued chunk signals even if it fails.
                            ThreadPool.QueueUserWorkItem(DownloadChunk, chunk);
                        }
                    }
                    // Waits for the chunks still in flight, at most five handles. Chunks dropped
                    // earlier already had their signal consumed and are not waited on again.
                    var waitHandles = GetWaitHandleArray(requested);
                    if (waitHandles != null && waitHandles.Length > 0)
                    {
                        WaitHandle.WaitAll(waitHandles);
                    }
                    foreach (var chunk in _allChunks)
                    {
                        // Closes the events of every chunk, including valid ones that were never
                        // queued.
                        chunk.Event.Close();
                    }

                    // Check if all chunks are valid
                    bool chunksValid = true;
                    // Workers never set Valid, so this pass is where downloaded chunks become
                    // valid. It rehashes only the chunks that failed the first pass.
                    for (int i = 0; i < _updateRecord.Chunks.Length; ++i)
                    {
                        var chunk = _updateRecord.Chunks[i];
                        if (chunk.Valid) continue;

                        chunk.Valid = ValidateChunk(_updateRecord, file, _fileLock, i);
                        if (!chunk.Valid) chunksValid = false;
                    }
                    // The file length is not checked again here, because SetLength fixed it
                    // earlier.
                    return chunksValid;
                }
            }
            catch (Exception e)
            {
                // An open, size or read failure is logged and reported as false. The chunk flags
                // set so far stay as they are.
                Logger.Instance.Error("ChunkedFileDownloader failed to download the file(" + (_filename??"<null>") + ") " + e);
                return false;
            }
        }

        /// <summary>
        /// Builds the handles in list order; the index mapping after WaitAny in Download relies on
        /// this order.
        /// </summary>
        private static WaitHandle[] GetWaitHandleArray(List<ChunkObject> chunks)
        {
            var handles = new WaitHandle[chunks.Count];
            for (int i = 0; i < chunks.Count; ++i) handles[i] = chunks[i].Event;
            return handles;
        }

        /// <summary>
        /// Runs on the thread pool. It fetches one chunk's URL and writes the body into the shared
        /// file at the chunk's offset. The result is judged later by the hash pass in Download, not
        /// here.
        /// </summary>
        private void DownloadChunk(object state)
        {
            var chunk = state as ChunkObject;
            if (chunk == null) return;

            try
            {
                var request = WebRequest.Create(chunk.Url);
                // The no-cache header together with a Reload policy asks both intermediate caches
                // and the local cache to fetch fresh content.
                if (_noCache)
                {
                    request.Headers.Add(HttpRequestHeader.CacheControl, "no-cache");
                    request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.Reload);
                }

                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response == null)
                    {
                        Logger.Instance.Error("ChunkedFileDownloader.DownloadChunk had a null HttpWebResponse");
                        return;
                    }
                    using (var response_stream = response.GetResponseStream())
                    {
                        if (response_stream == null)
                        {
                            Logger.Instance.Error("ChunkedFileDownloader.DownloadChunk had a null Stream response");
                            return;
                        }
                        var buffer = new byte[4 * 1024];
                        lock (_fileLock)
                        {
                            // Resets the count so that both progress and the write offset start
                            // from the chunk's beginning.
                            chunk.Downloaded = 0;
                        }

                        int count;
                        // Never past the chunk's end, where the next chunk's data stands
                        long size = _updateRecord.Chunks[chunk.Index].Size;
                        // Example: size 10000 with 8192 written asks for min(4096, 1808) = 1808
                        // bytes. At 10000 it asks for 0, Read returns 0 and the loop ends,
                        // dropping any extra response bytes.
                        while ((count = response_stream.Read(buffer, 0, (int)Math.Min(buffer.Length, size - chunk.Downloaded))) > 0)
                        {
                            lock (_fileLock)
                            {
                                // Seeks before every write because other workers move the shared
                                // stream position between writes.
                                chunk.File.Seek(chunk.Position + chunk.Downloaded, SeekOrigin.Begin);
                                chunk.File.Write(buffer, 0, count);
                                // This mismatch is only logged; the write still counts toward
                                // Downloaded.
                                if (chunk.File.Position != chunk.Position + chunk.Downloaded + count)
                                {
                                    Logger.Instance.Error("Wrote chunk(" + chunk.Index + ") to the wrong location!");
                                }
                                chunk.Downloaded += count;
                            }
                            // Reports progress outside the file lock, because UpdateProgress takes
                            // the same lock itself.
                            UpdateProgress();
                        }
                        response_stream.Close();

                        // Check the downloaded size against the chunk size; only the last chunk may be shorter
                        if (chunk.Downloaded > _updateRecord.ChunkSize) 
                        {
                            Logger.Instance.Error("ChunkedFileDownloader.DownloadChunk overwrote chunk(" + chunk.Index +
                                                  ") boundary with " + chunk.Downloaded + " bytes when chunk size is " + _updateRecord.ChunkSize +
                                                  " bytes");
                        }
                        // Like the overwrite check above, this only logs; a short chunk is then
                        // caught by the hash pass in Download.
                        if (chunk.Downloaded < _updateRecord.ChunkSize && chunk.Index != _updateRecord.Chunks.Length-1)
                        {
                            Logger.Instance.Error("ChunkedFileDownloader.DownloadChunk underwrote chunk(" + chunk.Index +
                                                  ") boundary with " + chunk.Downloaded + " bytes when chunk size is " + _updateRecord.ChunkSize +
                                                  " bytes");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The chunk stays invalid with whatever partial Downloaded count it reached, so
                // the final pass in Download returns false for it.
                Logger.Instance.Error("ChunkedFileDownloader.DownloadChunk failed to download chunk(" + chunk.Index +
                                      ") " + e);
            }
            finally
            {
                // Setting the event in finally also covers the early returns on a null response or
                // stream, so Download never waits forever.
                chunk.Event.Set();
            }
        }

        /// <summary>
        /// Per-chunk state shared between Download and one worker. Downloaded is read and written
        /// under _fileLock, and File is the single stream every worker shares.
        /// </summary>
        private class ChunkObject
        {
            public AutoResetEvent Event { get; set; }
            public string Url { get; set; }
            public int Index { get; set; }
            public long Position { get; set; }
            public FileStream File { get; set; }
            public long Downloaded { get; set; }
        }
    }
}
