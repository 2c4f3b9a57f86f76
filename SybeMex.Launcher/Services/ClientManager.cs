/*
 * Checks a client folder against a JSON manifest from the server and brings it up to date, then
 * writes realm and locale settings and starts the game executable. Start hands RunAsync to the
 * thread pool, which parses the manifest and maps each entry to a path under the client root. It
 * then verifies files two at a time, using a per-root, per-locale cache of hashes and
 * fingerprints, and downloads the failed ones one by one through resumable .part files. All
 * progress lives in one ClientState guarded by _sync: callers read it through GetState and the
 * worker writes it through SetState. Pause, Resume and Cancel act on a shared gate and token that
 * each Start replaces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SybeMex.Launcher.Infrastructure;
using SybeMex.Launcher.Models;
using Newtonsoft.Json.Linq;

namespace SybeMex.Launcher.Services
{
    /// <summary>
    /// Owns one check/download run at a time; _running blocks a second Start until RunAsync's
    /// finally clears it.
    /// </summary>
    internal sealed class ClientManager
    {
        private readonly SettingsStore _settings;
        private readonly ApiClient _api;
        /// <summary>
        /// Guards _state, _running, _paused and the _cancellation reference; the verification cache
        /// has its own lock.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Replaced on every Start; Cancel reads it under the lock and cancels whatever run is
        /// current.
        /// </summary>
        private CancellationTokenSource _cancellation;
        /// <summary>
        /// Set means work proceeds; Pause resets it so the download loop and CopyStreamAsync block
        /// in Wait until Resume or Cancel sets it again. Start disposes and recreates it, which is
        /// why later Set calls are wrapped in try/catch.
        /// </summary>
        private ManualResetEventSlim _pauseGate = new ManualResetEventSlim(true);
        /// <summary>
        /// Shared progress snapshot; every write happens inside a lock on _sync, mostly through
        /// SetState.
        /// </summary>
        private ClientState _state = new ClientState();
        private bool _running;
        private bool _paused;
        /// <summary>
        /// Read buffer for the full SHA-256 pass: 1 MiB per read.
        /// </summary>
        private const int HashBufferSize = 1024 * 1024;
        /// <summary>
        /// Fingerprints hash at most three blocks of this size, 64 KiB each.
        /// </summary>
        private const int FingerprintBlockSize = 64 * 1024;
        /// <summary>
        /// Only files of at least 4 MiB (4,194,304 bytes) may skip the full hash by matching the
        /// manifest fingerprint.
        /// </summary>
        private const long FastFingerprintMinimumSize = 4L * 1024L * 1024L;
        /// <summary>
        /// At most two files are read for verification at once; the other workers wait on the
        /// semaphore.
        /// </summary>
        private static readonly int MaxConcurrentChecks = 2;

        public ClientManager(SettingsStore settings, ApiClient api)
        {
            _settings = settings;
            _api = api;
            ResetState();
        }

        /// <summary>
        /// Recomputes the path and whether the executable exists on every call, so the answer
        /// follows settings changes even between runs, then hands out the result of Clone rather
        /// than the shared instance.
        /// </summary>
        public ClientState GetState()
        {
            lock (_sync)
            {
                _state.ClientPath = _settings.Settings.ClientPath;
                _state.HasClient = FindGameExecutable(_state.ClientPath) != null;
                return _state.Clone();
            }
        }

        /// <summary>
        /// Rebuilds the idle/ready state only when no run is active; during a run the worker owns
        /// the phase, and a reset would overwrite live progress.
        /// </summary>
        public void SettingsChanged()
        {
            if (!IsRunning)
                ResetState();
        }

        public bool IsRunning { get { lock (_sync) return _running; } }

        /// <summary>
        /// Returns false without side effects if a run is already active, and throws when no client
        /// folder is configured. Under the lock it creates the folder, a new token source and an
        /// open pause gate, marks the run active and seeds the state in the checking phase, so a
        /// caller polling right after sees the new run.
        /// </summary>
        public bool Start(bool autoLaunch)
        {
            CancellationToken token;
            lock (_sync)
            {
                if (_running) return false;
                var root = _settings.Settings.ClientPath;
                if (String.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("Сначала выберите папку клиента.");
                Directory.CreateDirectory(root);
                _cancellation = new CancellationTokenSource();
                token = _cancellation.Token;
                _pauseGate.Dispose();
                _pauseGate = new ManualResetEventSlim(true);
                _paused = false;
                _running = true;
                _state = new ClientState { Phase = "checking", ClientPath = root, Message = "Получение списка файлов…" };
            }
            // Not awaited: RunAsync catches its own exceptions and turns them into an error or
            // cancelled phase, and its finally clears _running.
            Task.Run(() => RunAsync(autoLaunch, token));
            return true;
        }

        /// <summary>
        /// Takes effect only in the downloading phase; during verification the request is ignored.
        /// Closing the gate stops the worker at its next Wait, either before the next file or
        /// between 80 KiB chunks inside CopyStreamAsync, and leaves the .part file on disk.
        /// </summary>
        public void Pause()
        {
            lock (_sync)
            {
                if (!_running || _state.Phase != "downloading") return;
                _paused = true;
                _pauseGate.Reset();
                _state.Phase = "paused";
                _state.SpeedBytesPerSecond = 0;
                _state.EtaSeconds = 0;
                _state.Message = "Загрузка приостановлена. Частично скачанные файлы сохранены.";
            }
        }

        /// <summary>
        /// Does nothing unless a pause is active; the phase is restored before the gate opens, so
        /// the worker resumes with the right state.
        /// </summary>
        public void Resume()
        {
            lock (_sync)
            {
                if (!_running || !_paused) return;
                _paused = false;
                _state.Phase = "downloading";
                _state.Message = "Загрузка продолжена.";
                _pauseGate.Set();
            }
        }

        /// <summary>
        /// Opens the gate as well as cancelling, so a worker blocked in a paused Wait wakes up
        /// instead of staying stuck. The try/catch covers a gate or token source already disposed
        /// by a newer Start.
        /// </summary>
        public void Cancel()
        {
            CancellationTokenSource cts;
            lock (_sync) { cts = _cancellation; _paused = false; }
            try { _pauseGate.Set(); } catch { }
            try { cts?.Cancel(); } catch { }
        }

        /// <summary>
        /// Requires CanPlay from the last finished check, not just an existing executable. The
        /// realm and locale files are rewritten on every launch, so a language change made after
        /// the check still applies to the started process.
        /// </summary>
        public string LaunchGame()
        {
            var state = GetState();
            if (!state.CanPlay) throw new InvalidOperationException("Сначала проверьте файлы клиента.");
            var executable = FindGameExecutable(state.ClientPath);
            if (executable == null) throw new FileNotFoundException("Не найден SybeMex.exe.");
            ConfigureClient(state.ClientPath, _settings.Settings.GameLanguage);
            new ProcessStartInfoSafe(executable, _settings.Settings.LaunchArguments, state.ClientPath).Start();
            Log.Info("Game process started: " + executable);
            return executable;
        }

        /// <summary>
        /// Shell execute on a directory path opens it in the system file browser; the folder is
        /// created first so the call has something to open.
        /// </summary>
        public void OpenFolder()
        {
            var root = _settings.Settings.ClientPath;
            if (String.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("Папка клиента ещё не выбрана.");
            Directory.CreateDirectory(root);
            Process.Start(new ProcessStartInfo { FileName = root, UseShellExecute = true });
        }

        /// <summary>
        /// Runs in three stages: build the file list, verify every file, then download the ones
        /// that failed. Any OperationCanceledException, whether from the token, the pause gate or
        /// the semaphore, ends in the cancelled phase. Any other exception becomes the error phase
        /// with CanPlay cleared. The cache is saved on every exit path.
        /// </summary>
        private async Task RunAsync(bool autoLaunch, CancellationToken token)
        {
            VerificationCache verificationCache = null;
            try
            {
                // Resolved first, so an unknown language setting fails before any network request.
                var locale = GetClientLocale(_settings.Settings.GameLanguage);
                var manifest = await _api.GetGameManifestAsync(token).ConfigureAwait(false);
                // Only entries for the selected locale and entries without a locale survive
                // parsing.
                var files = ParseManifest(manifest, locale);
                if (files.Count == 0) throw new InvalidDataException("Сервер вернул пустой список файлов клиента.");

                // Normalized once, so the cache key and the root-prefix check in GetSafeLocalPath
                // see the same absolute form.
                var root = Path.GetFullPath(_settings.Settings.ClientPath);
                verificationCache = LoadVerificationCache(root, locale);
                long totalBytes = 0;
                foreach (var file in files)
                {
                    file.LocalPath = GetSafeLocalPath(root, file.RelativePath);
                    file.Url = GetRemoteUrl(file);
                    // checked turns a sum past Int64.MaxValue into an OverflowException, which
                    // ends in the error phase instead of wrapping to a negative total.
                    totalBytes = checked(totalBytes + Math.Max(0, file.Size));
                }

                // Counters shared by the verification workers; while workers run they change only
                // through Interlocked calls.
                int processed = 0;
                long processedBytes = 0;
                int cacheHits = 0;
                int fastChecks = 0;
                int fullChecks = 0;
                long validBytes = 0;
                var verificationWatch = Stopwatch.StartNew();
                // One slot per manifest index, each written by exactly one worker, so no lock is
                // needed; pending is built from it after all workers finish.
                var valid = new bool[files.Count];
                SetState(s =>
                {
                    s.TotalFiles = files.Count;
                    s.TotalBytes = totalBytes;
                    s.DownloadedBytes = 0;
                    s.Message = "Сверка локальных файлов…";
                });
                // All workers are created up front and the semaphore admits two at a time.
                // WaitAsync with the token lets queued workers drop out as soon as the run is
                // cancelled.
                using (var gate = new SemaphoreSlim(MaxConcurrentChecks, MaxConcurrentChecks))
                {
                    var workers = new Task[files.Count];
                    for (int fileIndex = 0; fileIndex < files.Count; fileIndex++)
                    {
                        // Copy of the loop variable, so each lambda keeps its own index.
                        int capturedIndex = fileIndex;
                        var manifestFile = files[capturedIndex];
                        // Immediately invoked async lambda: it runs synchronously until its first
                        // await and returns the Task stored for WhenAll.
                        workers[capturedIndex] = new Func<Task>(async () =>
                        {
                            await gate.WaitAsync(token).ConfigureAwait(false);
                            try
                            {
                                token.ThrowIfCancellationRequested();
                                var verification = await IsValidAsync(
                                    manifestFile, verificationCache, token).ConfigureAwait(false);
                                valid[capturedIndex] = verification.Valid;
                                if (verification.Valid)
                                    Interlocked.Add(ref validBytes, Math.Max(0, manifestFile.Size));
                                // Tallies for the log line: cache hits, full hashes, and
                                // everything else, which includes fingerprint matches and files
                                // rejected on existence or size alone.
                                if (verification.UsedCache)
                                    Interlocked.Increment(ref cacheHits);
                                else if (verification.FullHashChecked)
                                    Interlocked.Increment(ref fullChecks);
                                else
                                    Interlocked.Increment(ref fastChecks);
                                int completed = Interlocked.Increment(ref processed);
                                long checkedBytes = Interlocked.Add(
                                    ref processedBytes, Math.Max(0, manifestFile.Size));
                                // Workers finish out of order, so each value is raised with
                                // Math.Max and never moves backwards. Progress counts checked
                                // bytes and is capped at 99 until Complete sets 100; for example,
                                // 50 MB checked of 200 MB gives 25.
                                SetState(s =>
                                {
                                    s.DownloadedBytes = Math.Max(
                                        s.DownloadedBytes, Interlocked.Read(ref validBytes));
                                    s.ProcessedFiles = Math.Max(s.ProcessedFiles, completed);
                                    s.Progress = Math.Max(s.Progress,
                                        totalBytes > 0
                                            ? Math.Min(99, checkedBytes * 100d / totalBytes)
                                            : Math.Min(99, completed * 100d / files.Count));
                                    s.CurrentFile = manifestFile.RelativePath;
                                });
                            }
                            finally { gate.Release(); }
                        })();
                    }
                    // If any worker throws, WhenAll rethrows once all have finished or been
                    // cancelled, and control jumps to the catch blocks.
                    await Task.WhenAll(workers).ConfigureAwait(false);
                }
                verificationWatch.Stop();
                Log.Info("Client verification: " + files.Count + " files, " + cacheHits +
                    " cached, " + fastChecks + " fast, " + fullChecks + " full SHA-256, " +
                    verificationWatch.ElapsedMilliseconds + " ms");
                // Files whose verification failed, in manifest order.
                var pending = files.Where((file, index) => !valid[index]).ToList();
                // Saved before downloading, so the verification results are kept even if the
                // download stage fails.
                SaveVerificationCache(verificationCache);
                // Nothing to download: mark ready and optionally launch; the finally block still
                // runs after the return.
                if (pending.Count == 0) { Complete(totalBytes, files.Count); if (autoLaunch && GetState().CanPlay) LaunchGame(); return; }

                // ProcessedFiles starts at the count already valid, e.g. 90 of 100 when 10 files
                // are pending.
                SetState(s => { s.Phase = "downloading"; s.Message = "Загрузка недостающих и повреждённых файлов…"; s.ProcessedFiles = files.Count - pending.Count; });
                var speedWatch = Stopwatch.StartNew();
                // Speed counts only bytes received in this session, not bytes already present in
                // resumed .part files.
                long sessionBytes = 0;
                // Files download one at a time, in order.
                foreach (var file in pending)
                {
                    // The token is checked on both sides of the pause wait, so a cancel issued
                    // while paused exits without starting another file.
                    token.ThrowIfCancellationRequested();
                    _pauseGate.Wait(token);
                    token.ThrowIfCancellationRequested();
                    SetState(s => { s.CurrentFile = file.RelativePath; s.Message = "Загрузка " + file.RelativePath; });
                    // Snapshot of the bytes already counted as valid. The progress callback adds
                    // the current file's received bytes, and since received includes the resumed
                    // offset, a half-finished part starts the bar at its saved length.
                    var before = validBytes;
                    await DownloadWithRetriesAsync(file, token, received =>
                    {
                        double elapsed = speedWatch.Elapsed.TotalSeconds;
                        // Speed stays 0 for the first quarter second, which avoids a spike from
                        // tiny elapsed times. ETA is remaining bytes divided by that speed: 300 MB
                        // left at 5 MB/s gives 60 seconds.
                        double speed = elapsed > 0.25 ? sessionBytes / elapsed : 0;
                        SetState(s =>
                        {
                            s.DownloadedBytes = Math.Min(totalBytes, before + received);
                            s.Progress = totalBytes > 0 ? Math.Min(100, s.DownloadedBytes * 100d / totalBytes) : 100;
                            s.SpeedBytesPerSecond = _paused ? 0 : speed;
                            s.EtaSeconds = speed > 0 ? (long)Math.Max(0, (totalBytes - s.DownloadedBytes) / speed) : 0;
                        });
                    }, count => sessionBytes += count).ConfigureAwait(false);
                    // The cache entry is made after the move and after the manifest timestamp is
                    // applied, so its size and ticks match what the next check reads.
                    await CacheVerifiedFileAsync(file, verificationCache, token).ConfigureAwait(false);
                    validBytes += Math.Max(0, file.Size);
                    // Position of this file among all files: with 100 files and 10 pending,
                    // finishing the third pending file gives 90 + 2 + 1 = 93.
                    processed = files.Count - pending.Count + pending.IndexOf(file) + 1;
                    SetState(s =>
                    {
                        s.DownloadedBytes = validBytes;
                        s.ProcessedFiles = processed;
                        s.Progress = totalBytes > 0 ? Math.Min(100, validBytes * 100d / totalBytes) : 100;
                    });
                }
                SaveVerificationCache(verificationCache);
                Complete(totalBytes, files.Count);
                if (autoLaunch && GetState().CanPlay) LaunchGame();
            }
            catch (OperationCanceledException)
            {
                // Partial .part files are left in place, so the next Start resumes from their
                // length.
                SetState(s => { s.Phase = "cancelled"; s.Message = "Загрузка отменена. Недокачанные файлы сохранены для продолжения."; s.SpeedBytesPerSecond = 0; s.EtaSeconds = 0; s.CurrentFile = ""; });
            }
            catch (Exception ex)
            {
                Log.Error("Client check/download failed", ex);
                SetState(s => { s.Phase = "error"; s.Message = FriendlyError(ex); s.SpeedBytesPerSecond = 0; s.EtaSeconds = 0; s.CanPlay = false; });
            }
            finally
            {
                // Saves whatever was verified or downloaded before a cancel or failure. The cache
                // is null when the run failed before it was loaded, and SaveVerificationCache
                // ignores null.
                SaveVerificationCache(verificationCache);
                // Clears the running flag under the lock so Start can begin a new run, then opens
                // the gate so no thread stays blocked in Wait.
                lock (_sync) { _running = false; _paused = false; }
                try { _pauseGate.Set(); } catch { }
            }
        }

        /// <summary>
        /// Marks the run finished at 100 percent. Ready and CanPlay depend on the executable
        /// actually being present once all files are in place; when it is, the realm and locale
        /// files are written here too.
        /// </summary>
        private void Complete(long totalBytes, int count)
        {
            var root = _settings.Settings.ClientPath;
            bool hasExe = FindGameExecutable(root) != null;
            if (hasExe) ConfigureClient(root, _settings.Settings.GameLanguage);
            SetState(s =>
            {
                s.Phase = "ready";
                s.Progress = 100;
                s.DownloadedBytes = totalBytes;
                s.TotalBytes = totalBytes;
                s.ProcessedFiles = count;
                s.TotalFiles = count;
                s.CurrentFile = "";
                s.SpeedBytesPerSecond = 0;
                s.EtaSeconds = 0;
                s.HasClient = hasExe;
                s.CanPlay = hasExe;
                s.Message = hasExe ? "Все файлы проверены. Клиент готов к запуску." : "Файлы загружены, но не найден SybeMex.exe. Проверьте папку клиента.";
            });
        }

        /// <summary>
        /// Makes up to three attempts; after the first two network or IO failures it waits 2 and
        /// then 4 seconds. Cancellation is rethrown at once, and other exception types, such as
        /// InvalidDataException, propagate without a retry. Each attempt resumes from whatever the
        /// .part file holds.
        /// </summary>
        private async Task DownloadWithRetriesAsync(ManifestFile file, CancellationToken token, Action<long> report, Action<long> addSessionBytes)
        {
            Exception last = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try { await DownloadFileAsync(file, token, report, addSessionBytes).ConfigureAwait(false); return; }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is WebException)
                {
                    last = ex;
                    // The delay observes the token, so a cancel during the back-off ends the run
                    // immediately.
                    if (attempt < 3) await Task.Delay(TimeSpan.FromSeconds(attempt * 2), token).ConfigureAwait(false);
                }
            }
            // Wraps the last failure; FriendlyError shows IOException messages unchanged.
            throw new IOException("Не удалось загрузить " + file.RelativePath + ": " + (last?.Message ?? "неизвестная ошибка"), last);
        }

        /// <summary>
        /// Downloads into the target path plus .launcher.part, resuming from the part's current
        /// length with a ranged request. It checks size and SHA-256 before moving the part into
        /// place, so the target file is replaced only after both checks pass.
        /// </summary>
        private async Task DownloadFileAsync(ManifestFile file, CancellationToken token, Action<long> report, Action<long> addSessionBytes)
        {
            string directory = Path.GetDirectoryName(file.LocalPath);
            if (String.IsNullOrEmpty(directory))
                throw new InvalidDataException("Некорректный путь назначения.");
            Directory.CreateDirectory(directory);
            string part = file.LocalPath + ".launcher.part";
            // A part longer than the manifest size cannot be a prefix of the file, so it is
            // discarded and the download starts from zero.
            if (File.Exists(part) && file.Size > 0 && new FileInfo(part).Length > file.Size) File.Delete(part);
            long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            using (var response = await _api.GetFileAsync(file.Url, offset, token).ConfigureAwait(false))
            {
                // 416 means the requested offset is at or past the end of the file. Its body is no
                // file data and is never written: a part whose length already equals the manifest
                // size is kept, and any other part is emptied, so the size check below sends the
                // next attempt to byte zero.
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    if (file.Size <= 0 || offset != file.Size) File.Create(part).Dispose();
                }
                else
                {
                    if (offset > 0 && response.StatusCode != HttpStatusCode.PartialContent) offset = 0;
                    // Create truncates and writes from byte zero. Append continues after the
                    // existing bytes and passes the offset, so reported totals include them.
                    if (!File.Exists(part) || offset == 0)
                    {
                        using (var content = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                            offset = await CopyStreamAsync(content, output, token, 0, report, addSessionBytes).ConfigureAwait(false);
                    }
                    else
                    {
                        using (var content = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(part, FileMode.Append, FileAccess.Write, FileShare.None, 81920, true))
                            offset = await CopyStreamAsync(content, output, token, offset, report, addSessionBytes).ConfigureAwait(false);
                    }
                }
            }
            // Compares the part's length on disk, not the copy total, with the manifest size. A
            // mismatch leaves the part in place for the next attempt.
            if (file.Size >= 0 && new FileInfo(part).Length != file.Size) throw new IOException("Размер скачанного файла не совпадает с манифестом.");
            // A hash mismatch deletes the part, so the retry downloads from zero instead of
            // resuming bad data.
            if (!String.IsNullOrWhiteSpace(file.Sha256))
            {
                var actual = await ComputeHashAsync(part, token).ConfigureAwait(false);
                if (!String.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(part);
                    throw new IOException("Контрольная сумма SHA-256 не совпала.");
                }
            }
            // Read-only attributes would make the delete or move fail, so both files are set to
            // Normal first. The old file is deleted because File.Move does not overwrite an
            // existing target.
            File.SetAttributes(part, FileAttributes.Normal);
            if (File.Exists(file.LocalPath))
            {
                File.SetAttributes(file.LocalPath, FileAttributes.Normal);
                File.Delete(file.LocalPath);
            }
            File.Move(part, file.LocalPath);
            // Stamps the manifest's Unix time, in seconds, as the write time; the time check in
            // IsValidAsync and the cache entry both read this value later.
            if (file.ModifiedTime > 0)
                File.SetLastWriteTimeUtc(file.LocalPath, DateTimeOffset.FromUnixTimeSeconds(file.ModifiedTime).UtcDateTime);
        }

        /// <summary>
        /// Copies in 80 KiB chunks and waits on the pause gate before each read, so a pause takes
        /// effect between chunks. Every chunk is added to the session count, and progress is
        /// reported at most about every 180 ms plus once at the end. Returns initial plus the bytes
        /// copied: a 3 MB resumed offset plus 7 MB read gives 10 MB.
        /// </summary>
        private async Task<long> CopyStreamAsync(Stream input, Stream output, CancellationToken token,
            long initial, Action<long> report, Action<long> addSessionBytes)
        {
            byte[] buffer = new byte[81920];
            long total = initial;
            DateTime lastReport = DateTime.UtcNow;
            while (true)
            {
                _pauseGate.Wait(token);
                int read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                if (read == 0) break;
                await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                total += read;
                addSessionBytes(read);
                if ((DateTime.UtcNow - lastReport).TotalMilliseconds > 180) { report(total); lastReport = DateTime.UtcNow; }
            }
            await output.FlushAsync(token).ConfigureAwait(false);
            report(total);
            return total;
        }

        /// <summary>
        /// Tries the cheapest test first: a missing file or wrong size fails without reading. Next
        /// comes a cache hit, which needs matching size, write ticks and expected hash plus a
        /// freshly computed fingerprint equal to the stored one. Files of at least 4 MiB may then
        /// pass by matching the manifest fingerprint; everything else gets a full SHA-256. A failed
        /// full hash removes the cache entry.
        /// </summary>
        private static async Task<FileVerification> IsValidAsync(
            ManifestFile file, VerificationCache cache, CancellationToken token)
        {
            if (!File.Exists(file.LocalPath)) return new FileVerification();
            var info = new FileInfo(file.LocalPath);
            if (file.Size >= 0 && info.Length != file.Size) return new FileVerification();
            // Without an expected hash, the file passes when the manifest gives no time or when
            // its write time is within 2 seconds of that time.
            if (String.IsNullOrWhiteSpace(file.Sha256))
            {
                bool valid = file.ModifiedTime <= 0 ||
                    Math.Abs((info.LastWriteTimeUtc -
                        DateTimeOffset.FromUnixTimeSeconds(file.ModifiedTime).UtcDateTime).TotalSeconds) <= 2;
                return new FileVerification { Valid = valid };
            }
            string fingerprint = null;
            var cached = cache.Get(file.RelativePath);
            if (cached != null && cached.Size == info.Length &&
                cached.ModifiedTicks == info.LastWriteTimeUtc.Ticks &&
                String.Equals(cached.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The fingerprint is recomputed even on a cache hit, so a file changed in place
                // with its size and timestamp restored still fails when the change falls in a
                // sampled block.
                fingerprint = await ComputeFingerprintAsync(file.LocalPath, info.Length, token)
                    .ConfigureAwait(false);
                if (String.Equals(fingerprint, cached.Fingerprint, StringComparison.Ordinal))
                    return new FileVerification { Valid = true, UsedCache = true };
            }
            if (info.Length >= FastFingerprintMinimumSize &&
                !String.IsNullOrWhiteSpace(file.Fingerprint))
            {
                // Reuses the fingerprint already computed for the cache comparison instead of
                // reading the blocks twice.
                if (fingerprint == null)
                    fingerprint = await ComputeFingerprintAsync(
                        file.LocalPath, info.Length, token).ConfigureAwait(false);
                if (String.Equals(fingerprint, file.Fingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    cache.Set(await CreateCacheEntryAsync(
                        file.RelativePath, file.Sha256, info, token, fingerprint).ConfigureAwait(false));
                    return new FileVerification { Valid = true };
                }
            }
            var actual = await ComputeHashAsync(file.LocalPath, token).ConfigureAwait(false);
            bool hashValid = String.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase);
            if (!hashValid)
            {
                cache.Remove(file.RelativePath);
                return new FileVerification { FullHashChecked = true };
            }
            // Passes the fingerprint when one was computed; otherwise CreateCacheEntryAsync
            // computes it.
            cache.Set(await CreateCacheEntryAsync(
                file.RelativePath, file.Sha256, info, token, fingerprint).ConfigureAwait(false));
            return new FileVerification { Valid = true, FullHashChecked = true };
        }

        /// <summary>
        /// Records a just-downloaded file as verified without rehashing it, since DownloadFileAsync
        /// already checked its SHA-256.
        /// </summary>
        private static async Task CacheVerifiedFileAsync(
            ManifestFile file, VerificationCache cache, CancellationToken token)
        {
            if (String.IsNullOrWhiteSpace(file.Sha256)) return;
            cache.Set(await CreateCacheEntryAsync(
                file.RelativePath, file.Sha256, new FileInfo(file.LocalPath), token)
                .ConfigureAwait(false));
        }

        /// <summary>
        /// Stores the hash in lowercase, the same form Hex produces. The fingerprint is computed
        /// only when the caller did not pass one.
        /// </summary>
        private static async Task<VerificationCacheEntry> CreateCacheEntryAsync(
            string relativePath, string sha256, FileInfo info, CancellationToken token,
            string fingerprint = null)
        {
            return new VerificationCacheEntry
            {
                Path = relativePath,
                Size = info.Length,
                ModifiedTicks = info.LastWriteTimeUtc.Ticks,
                Sha256 = sha256.ToLowerInvariant(),
                Fingerprint = fingerprint ??
                    await ComputeFingerprintAsync(info.FullName, info.Length, token).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Hashes the whole file in 1 MiB reads and returns lowercase hex; TransformFinalBlock with
        /// zero bytes only finalizes the hash.
        /// </summary>
        private static async Task<string> ComputeHashAsync(string path, CancellationToken token)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, HashBufferSize, true))
            using (var sha = SHA256.Create())
            {
                byte[] buffer = new byte[HashBufferSize];
                while (true)
                {
                    int read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                    if (read == 0) break;
                    sha.TransformBlock(buffer, 0, read, null, 0);
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>
        /// Computes SHA-256 over the 8-byte length in BitConverter's byte order and the first 64
        /// KiB. It adds a 64 KiB block from the middle when the file exceeds 128 KiB, and the last
        /// 64 KiB when it exceeds 64 KiB. For a 10,485,760-byte file the blocks start at 0,
        /// 5,210,112 and 10,420,224. IsValidAsync compares this string with the manifest's
        /// fingerprint, so changing the order or offsets here stops manifest fingerprints from
        /// matching.
        /// </summary>
        private static async Task<string> ComputeFingerprintAsync(
            string path, long length, CancellationToken token)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, FingerprintBlockSize, true))
            using (var sha = SHA256.Create())
            {
                var header = BitConverter.GetBytes(length);
                sha.TransformBlock(header, 0, header.Length, null, 0);
                await TransformRangeAsync(stream, sha, 0,
                    (int)Math.Min(length, FingerprintBlockSize), token).ConfigureAwait(false);
                // For files between 64 KiB and 128 KiB the last block overlaps the first: a
                // 102,400-byte file hashes bytes 0 to 65,535 and then 36,864 to 102,399.
                if (length > FingerprintBlockSize * 2L)
                    await TransformRangeAsync(stream, sha,
                        (length - FingerprintBlockSize) / 2L, FingerprintBlockSize, token)
                        .ConfigureAwait(false);
                if (length > FingerprintBlockSize)
                    await TransformRangeAsync(stream, sha, length - FingerprintBlockSize,
                        FingerprintBlockSize, token).ConfigureAwait(false);
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>
        /// Seeks and reads exactly count bytes; running out early means the file shrank after its
        /// length was taken, and throws.
        /// </summary>
        private static async Task TransformRangeAsync(
            Stream stream, SHA256 sha, long position, int count, CancellationToken token)
        {
            stream.Position = position;
            var buffer = new byte[FingerprintBlockSize];
            int remaining = count;
            while (remaining > 0)
            {
                int read = await stream.ReadAsync(
                    buffer, 0, Math.Min(buffer.Length, remaining), token).ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException("Файл изменился во время проверки.");
                sha.TransformBlock(buffer, 0, read, null, 0);
                remaining -= read;
            }
        }

        /// <summary>
        /// BitConverter gives pairs joined by hyphens, such as AB-CD; the hyphens are removed and
        /// the result lowercased.
        /// </summary>
        private static string Hex(byte[] hash)
            { return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Result of one check; UsedCache and FullHashChecked only feed the counters in RunAsync.
        /// </summary>
        private sealed class FileVerification
        {
            public bool Valid { get; set; }
            public bool UsedCache { get; set; }
            public bool FullHashChecked { get; set; }
        }

        /// <summary>
        /// What was true of a file when it last passed: its size and write ticks, the expected hash
        /// it matched, and its fingerprint.
        /// </summary>
        private sealed class VerificationCacheEntry
        {
            public string Path { get; set; }
            public long Size { get; set; }
            public long ModifiedTicks { get; set; }
            public string Sha256 { get; set; }
            public string Fingerprint { get; set; }
        }

        /// <summary>
        /// Serialized form of the cache; LoadVerificationCache ignores files whose version, root or
        /// locale differ.
        /// </summary>
        private sealed class VerificationCacheData
        {
            public int SchemaVersion { get; set; } = 2;
            public string ClientRoot { get; set; }
            public string Locale { get; set; }
            public List<VerificationCacheEntry> Files { get; set; } =
                new List<VerificationCacheEntry>();
        }

        /// <summary>
        /// Map from relative path to entry, case-insensitive on the path, with every access under a
        /// lock because both verification workers use it.
        /// </summary>
        private sealed class VerificationCache
        {
            private readonly object _sync = new object();
            private readonly Dictionary<string, VerificationCacheEntry> _entries =
                new Dictionary<string, VerificationCacheEntry>(StringComparer.OrdinalIgnoreCase);

            public VerificationCache(string filePath, string root, string locale,
                IEnumerable<VerificationCacheEntry> entries)
            {
                FilePath = filePath;
                ClientRoot = root;
                Locale = locale;
                // Entries without a path are dropped, and later duplicates replace earlier ones.
                if (entries == null) return;
                foreach (var entry in entries)
                    if (entry != null && !String.IsNullOrWhiteSpace(entry.Path))
                        _entries[entry.Path] = entry;
            }

            public string FilePath { get; private set; }
            public string ClientRoot { get; private set; }
            public string Locale { get; private set; }

            public VerificationCacheEntry Get(string path)
            {
                lock (_sync)
                {
                    VerificationCacheEntry entry;
                    return _entries.TryGetValue(path, out entry) ? entry : null;
                }
            }

            public void Set(VerificationCacheEntry entry)
            {
                lock (_sync) { _entries[entry.Path] = entry; }
            }

            public void Remove(string path)
            {
                lock (_sync) { _entries.Remove(path); }
            }

            /// <summary>
            /// Copies the entries into a new list under the lock, so serialization never enumerates
            /// the dictionary while a worker changes it.
            /// </summary>
            public VerificationCacheData Snapshot()
            {
                lock (_sync)
                {
                    return new VerificationCacheData
                    {
                        ClientRoot = ClientRoot,
                        Locale = Locale,
                        Files = _entries.Values.ToList()
                    };
                }
            }
        }

        /// <summary>
        /// One manifest entry. ParseManifest sets Url to the manifest or default URL and
        /// GetRemoteUrl then replaces it; RunAsync fills in LocalPath.
        /// </summary>
        private sealed class ManifestFile
        {
            public string RelativePath;
            public long Size;
            public long ModifiedTime;
            public string Sha256;
            public string Fingerprint;
            public string Url;
            public string LocalPath;
        }

        /// <summary>
        /// Any read or parse error is logged and an empty cache returned, so verification falls
        /// back to hashing rather than failing the run.
        /// </summary>
        private static VerificationCache LoadVerificationCache(string root, string locale)
        {
            string path = VerificationCachePath(root, locale);
            try
            {
                if (File.Exists(path))
                {
                    var data = Json.Deserialize<VerificationCacheData>(File.ReadAllText(path, Encoding.UTF8));
                    if (data != null && data.SchemaVersion == 2 &&
                        String.Equals(data.ClientRoot, root, StringComparison.OrdinalIgnoreCase) &&
                        String.Equals(data.Locale, locale, StringComparison.OrdinalIgnoreCase))
                        return new VerificationCache(path, root, locale, data.Files);
                }
            }
            catch (Exception ex) { Log.Error("Cannot read client verification cache", ex); }
            return new VerificationCache(path, root, locale, null);
        }

        /// <summary>
        /// Writes to a .new file and swaps it in with File.Replace, so an interrupted write leaves
        /// the previous cache file as it was; the backup that Replace makes is deleted afterwards.
        /// Failures are logged and never thrown, since this also runs in RunAsync's finally.
        /// </summary>
        private static void SaveVerificationCache(VerificationCache cache)
        {
            if (cache == null) return;
            try
            {
                Directory.CreateDirectory(SettingsStore.DataDirectory);
                string text = Json.Stringify(cache.Snapshot());
                string temporary = cache.FilePath + ".new";
                File.WriteAllText(temporary, text, new UTF8Encoding(false));
                if (File.Exists(cache.FilePath))
                {
                    string backup = cache.FilePath + ".bak";
                    File.Replace(temporary, cache.FilePath, backup, true);
                    try { File.Delete(backup); } catch { }
                }
                else
                {
                    File.Move(temporary, cache.FilePath);
                }
            }
            catch (Exception ex) { Log.Error("Cannot save client verification cache", ex); }
        }

        /// <summary>
        /// Names the cache file by the SHA-256 of the root with trailing separators trimmed, plus a
        /// newline and the locale. So C:\Game\ and C:\Game share one file, while each locale gets
        /// its own.
        /// </summary>
        private static string VerificationCachePath(string root, string locale)
        {
            using (var sha = SHA256.Create())
            {
                string input = root.TrimEnd(Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar) + "\n" + locale;
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                return Path.Combine(SettingsStore.DataDirectory,
                    "client-verification-" + Hex(hash) + ".json");
            }
        }

        /// <summary>
        /// Turns a manifest path into an absolute path that must stay under root. It rejects empty
        /// names, NUL, any colon, leading slashes, rooted paths and empty, . or .. segments, so
        /// a//b fails too. The final check compares the resolved path with root plus a separator,
        /// so C:\Game2 is refused for root C:\Game. Example: root C:\Game and Data/x.bin give
        /// C:\Game\Data\x.bin.
        /// </summary>
        private static string GetSafeLocalPath(string root, string relative)
        {
            if (String.IsNullOrWhiteSpace(relative) || relative.IndexOf('\0') >= 0 ||
                relative.Contains(":"))
                throw new InvalidDataException("Небезопасный путь в манифесте: " + relative);
            string value = relative.Replace('\\', '/').Trim();
            if (value.StartsWith("/") || Path.IsPathRooted(value))
                throw new InvalidDataException("Небезопасный путь в манифесте: " + relative);
            foreach (var segment in value.Split('/'))
                if (String.IsNullOrWhiteSpace(segment) || segment == "." || segment == "..")
                    throw new InvalidDataException("Небезопасный путь в манифесте: " + relative);
            string baseFull = Path.GetFullPath(root).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string prefix = baseFull + Path.DirectorySeparatorChar;
            string result = Path.GetFullPath(Path.Combine(
                prefix, value.Replace('/', Path.DirectorySeparatorChar)));
            if (!result.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Путь выходит за папку клиента: " + relative);
            return result;
        }

        /// <summary>
        /// Builds the URL from the CDN base only when Url is empty. Anything that is not an
        /// absolute http or https URL fails as an invalid URL; http parses but is then refused with
        /// its own message, so only https is ever returned.
        /// </summary>
        private static string GetRemoteUrl(ManifestFile file)
        {
            Uri uri;
            if (!Uri.TryCreate(
                    String.IsNullOrWhiteSpace(file.Url)
                        ? ApiClient.GameCdnBase + "/" + EncodePath(file.RelativePath)
                        : file.Url,
                    UriKind.Absolute, out uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                throw new InvalidDataException("Некорректный URL файла " + file.RelativePath);
            if (uri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException("Загрузка по незащищённому HTTP запрещена.");
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// Escapes each segment separately so slashes stay as separators: Data/a b.txt becomes
        /// Data/a%20b.txt.
        /// </summary>
        private static string EncodePath(string path)
        {
            return String.Join("/", path.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
        }

        /// <summary>
        /// Requires an object with schemaVersion 1 and between 1 and 100,000 entries. Entries
        /// tagged with an unknown locale are skipped, and entries for another supported locale are
        /// skipped but noted as available; untagged entries are always kept. After the loop the
        /// selected locale must appear on at least one entry, so a manifest with no locale tags
        /// fails.
        /// </summary>
        private static List<ManifestFile> ParseManifest(JToken token, string selectedLocale)
        {
            var obj = token as JObject ?? throw new InvalidDataException("Сервер вернул некорректный манифест клиента.");
            var schemaVersion = LongValue(obj, "schemaVersion");
            if (schemaVersion != 1)
                throw new InvalidDataException("Неподдерживаемая версия манифеста клиента.");
            var files = Value(obj, "files") as JArray ??
                throw new InvalidDataException("В манифесте клиента отсутствует список файлов.");
            if (files.Count == 0 || files.Count > 100000)
                throw new InvalidDataException("Некорректное количество файлов в манифесте клиента.");
            var defaultBase = StringValue(obj, "baseUrl", "base_url") ?? ApiClient.GameCdnBase;
            var supportedLocales = SupportedLocales();
            var availableLocales = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var byPath = new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in files)
            {
                var child = item as JObject ?? throw new InvalidDataException("Некорректная запись файла в манифесте клиента.");
                string rawLocale = StringValue(child, "locale");
                string fileLocale = null;
                if (!String.IsNullOrWhiteSpace(rawLocale))
                {
                    // Maps the raw tag to the canonical casing from SupportedLocales, e.g. ENGB to
                    // enGB.
                    fileLocale = supportedLocales.FirstOrDefault(value =>
                        String.Equals(value, rawLocale, StringComparison.OrdinalIgnoreCase));
                    if (fileLocale == null) continue;
                    availableLocales.Add(fileLocale);
                    if (!String.Equals(fileLocale, selectedLocale, StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                var relative = StringValue(child, "path", "filePath", "relativePath", "relative_path");
                if (String.IsNullOrWhiteSpace(relative))
                    throw new InvalidDataException("В манифесте клиента указан пустой путь файла.");
                // Normalized to forward slashes, so the duplicate check and the cache key treat
                // a\b and a/b alike.
                string relativePath = relative.Replace('\\', '/').Trim();
                var sizeValue = LongValue(child, "size", "fileSize", "file_size");
                if (!sizeValue.HasValue || sizeValue.Value < 0)
                    throw new InvalidDataException("Некорректный размер файла: " + relativePath);
                // sha256 is required and must be exactly 64 hex digits; fingerprint may be absent
                // but otherwise has the same form.
                string sha = StringValue(child, "sha256", "hash") ?? "";
                if (sha.Length != 64 || sha.Any(c => !Uri.IsHexDigit(c)))
                    throw new InvalidDataException("Некорректная контрольная сумма файла: " + relativePath);
                string fingerprint = StringValue(child, "fingerprint") ?? "";
                if (fingerprint.Length != 0 &&
                    (fingerprint.Length != 64 || fingerprint.Any(c => !Uri.IsHexDigit(c))))
                    throw new InvalidDataException("Некорректная быстрая сигнатура файла: " + relativePath);
                // An explicit URL wins; otherwise the manifest's baseUrl, or the CDN base, is
                // joined with the escaped path.
                string remoteUrl = StringValue(child, "url", "downloadUrl", "download_url", "cdn_url");
                var file = new ManifestFile
                {
                    RelativePath = relativePath,
                    Size = sizeValue.Value,
                    ModifiedTime = LongValue(child, "modifiedTime", "mtime", "modified_time") ?? 0,
                    Sha256 = sha,
                    Fingerprint = fingerprint,
                    Url = remoteUrl ?? defaultBase.TrimEnd('/') + "/" + EncodePath(relativePath)
                };
                // Paths compare case-insensitively, so Data/A and data/a count as duplicates.
                if (byPath.ContainsKey(relativePath)) throw new InvalidDataException("Манифест содержит повторяющийся путь: " + relativePath);
                byPath.Add(relativePath, file);
            }
            if (!availableLocales.Contains(selectedLocale))
            {
                string localeLabel = selectedLocale == "enGB" ? "английской" : "выбранной";
                throw new InvalidDataException("Файлы " + localeLabel + " локали (" + selectedLocale +
                    ") пока не опубликованы. Выберите другой язык игры или повторите попытку позже.");
            }
            return byPath.Values.ToList();
        }

        private static string[] SupportedLocales()
        {
            return new[] { "ruRU", "enGB", "enUS", "deDE", "frFR", "esES", "esMX", "itIT", "koKR", "zhCN", "zhTW" };
        }

        /// <summary>
        /// Matching is case-insensitive after trimming, and the two-letter ru and en are accepted
        /// as shorthands. Null becomes the empty string and throws like any unknown value.
        /// </summary>
        private static string GetClientLocale(string language)
        {
            switch ((language ?? "").Trim().ToLowerInvariant())
            {
                case "ru": case "ruru": return "ruRU";
                case "en": case "engb": return "enGB";
                case "enus": return "enUS";
                case "dede": return "deDE";
                case "frfr": return "frFR";
                case "eses": return "esES";
                case "esmx": return "esMX";
                case "itit": return "itIT";
                case "kokr": return "koKR";
                case "zhcn": return "zhCN";
                case "zhtw": return "zhTW";
                default: throw new InvalidDataException("Неизвестный язык игрового клиента: " + language);
            }
        }
        /// <summary>
        /// Returns the first property among the aliases, matched case-insensitively, whose value is
        /// not JSON null; a null under one alias falls through to the next.
        /// </summary>
        private static JToken Value(JObject obj, params string[] names)
        {
            foreach (var name in names)
            {
                var token = obj.GetValue(name, StringComparison.OrdinalIgnoreCase);
                if (token != null && token.Type != JTokenType.Null) return token;
            }
            return null;
        }

        /// <summary>
        /// Non-string tokens are turned into text, so the number 123 yields the string 123.
        /// </summary>
        private static string StringValue(JObject obj, params string[] names)
        {
            var token = Value(obj, names);
            return token != null && token.Type == JTokenType.String ? (string)token : token?.ToString();
        }

        /// <summary>
        /// Parses the token's text as an integer, so both a JSON number 1024 and the string 1024
        /// work. A value such as 12.5 or other text yields null, which callers treat as missing.
        /// </summary>
        private static long? LongValue(JObject obj, params string[] names)
        {
            var token = Value(obj, names);
            if (token == null) return null;
            long value;
            return Int64.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : (long?)null;
        }

        /// <summary>
        /// Phase is ready when the executable exists in the root and idle otherwise; progress
        /// fields start at their defaults.
        /// </summary>
        private void ResetState()
        {
            lock (_sync)
            {
                var root = _settings.Settings.ClientPath;
                bool has = FindGameExecutable(root) != null;
                _state = new ClientState
                {
                    Phase = has ? "ready" : "idle",
                    ClientPath = root,
                    HasClient = has,
                    CanPlay = has,
                    Message = has ? "Клиент готов к проверке обновлений и запуску." : ""
                };
            }
        }

        /// <summary>
        /// Applies the update under the lock and refreshes ClientPath from settings each time.
        /// </summary>
        private void SetState(Action<ClientState> update)
        {
            lock (_sync) { update(_state); _state.ClientPath = _settings.Settings.ClientPath; }
        }

        /// <summary>
        /// Searches only the root folder, for that exact file name; returns null for an unset path.
        /// </summary>
        private static string FindGameExecutable(string root)
        {
            if (String.IsNullOrWhiteSpace(root)) return null;
            string exe = Path.Combine(root, "SybeMex.exe");
            return File.Exists(exe) ? exe : null;
        }

        /// <summary>
        /// Writes the realm line into Data/&lt;locale&gt;/realmlist.wtf and sets realmlist and
        /// locale in WTF/Config.wtf, removing textLocale and audioLocale. Each file is written only
        /// when its content would change, so repeated calls leave timestamps alone. The replaced
        /// keys end up at the end of Config.wtf; other lines keep their order.
        /// </summary>
        private static void ConfigureClient(string root, string language)
        {
            string locale = GetClientLocale(language);
            var localeDirectory = Path.Combine(root, "Data", locale);
            Directory.CreateDirectory(localeDirectory);
            string realmlist = Path.Combine(localeDirectory, "realmlist.wtf");
            string realmContent = "Set realmlist \"logon.realm.example\"\r\n";
            if (!File.Exists(realmlist) || File.ReadAllText(realmlist) != realmContent)
                File.WriteAllText(realmlist, realmContent, new UTF8Encoding(false));

            string configDirectory = Path.Combine(root, "WTF");
            Directory.CreateDirectory(configDirectory);
            string config = Path.Combine(configDirectory, "Config.wtf");
            var lines = File.Exists(config) ? File.ReadAllLines(config).ToList() : new List<string>();
            RemoveWtf(lines, "textLocale");
            RemoveWtf(lines, "audioLocale");
            SetWtf(lines, "realmlist", "logon.realm.example");
            SetWtf(lines, "locale", locale);
            if (!File.Exists(config) || !File.ReadAllLines(config).SequenceEqual(lines))
                File.WriteAllLines(config, lines, new UTF8Encoding(false));
        }

        /// <summary>
        /// Drops any existing line for the key before appending, so repeated calls never stack
        /// duplicates; quotes are stripped from the value so the quoted form stays intact.
        /// </summary>
        private static void SetWtf(List<string> lines, string key, string value)
        {
            RemoveWtf(lines, key);
            lines.Add("SET " + key + " \"" + value.Replace("\"", "") + "\"");
        }

        private static void RemoveWtf(List<string> lines, string key)
        {
            // The trailing space stops SET locale from also matching keys such as SET localeX;
            // leading whitespace and letter case are ignored.
            string prefix = "SET " + key + " ";
            lines.RemoveAll(existing => existing.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Messages from the launcher's own validation and IO errors are shown as they are;
        /// anything else gets a generic prefix plus the innermost exception's message.
        /// </summary>
        private static string FriendlyError(Exception ex)
        {
            if (ex is InvalidDataException || ex is InvalidOperationException || ex is IOException)
                return ex.Message;
            return "Ошибка соединения или файловой системы: " + ex.GetBaseException().Message;
        }

        /// <summary>
        /// Starts the executable directly, not through the shell, with the client folder as working
        /// directory; null arguments become empty.
        /// </summary>
        private sealed class ProcessStartInfoSafe
        {
            private readonly string _file; private readonly string _arguments; private readonly string _workingDirectory;
            public ProcessStartInfoSafe(string file, string arguments, string workingDirectory)
            { _file = file; _arguments = arguments ?? ""; _workingDirectory = workingDirectory; }

            public void Start()
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _file,
                    Arguments = _arguments,
                    WorkingDirectory = _workingDirectory,
                    UseShellExecute = false
                });
            }
        }
    }
}
