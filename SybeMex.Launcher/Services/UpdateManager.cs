/*
 * Turns a server update response into a validated manifest, downloads every listed file into a
 * fresh staging folder, and hands installation to a generated PowerShell script. Parse must run
 * first: it rejects unsafe relative paths, non-HTTPS sources, bad sizes and malformed SHA-256
 * values, so DownloadAsync works only from entries that passed those checks. DownloadAsync writes
 * each file to a .part file, checks its length and hash, and only then renames it, deleting the
 * whole staging root on any failure. Schedule takes the returned StagedUpdate, writes the apply
 * script beside the payload, and launches it elevated when the install folder cannot be written by
 * the current process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SybeMex.Launcher.Infrastructure;
using Newtonsoft.Json.Linq;

namespace SybeMex.Launcher.Services
{
    internal sealed class UpdateManager
    {
        /// <summary>
        /// Per-file cap of 1 GiB (1024 × 1024 × 1024 bytes); Parse rejects any entry larger than
        /// this.
        /// </summary>
        const long MaxFileSize = 1024L * 1024L * 1024L;
        /// <summary>
        /// Cap on the sum of all file sizes, 3 GiB, checked after each entry is added.
        /// </summary>
        const long MaxPackageSize = 3L * 1024L * 1024L * 1024L;

        readonly ApiClient _api;
        public UpdateManager(ApiClient api) { _api = api; }

        /// <summary>
        /// Every malformed input throws InvalidOperationException rather than yielding a partial
        /// manifest. When the remote version is not newer, only Version and Available are set and
        /// Files stays empty.
        /// </summary>
        public Manifest Parse(JToken response, Version currentVersion)
        {
            var root = response as JObject ?? throw new InvalidOperationException("Сервер обновлений вернул некорректный ответ.");
            // A missing ok field counts as success; only an explicit false aborts, using the
            // server's message when present.
            if (root["ok"] != null && !root["ok"].Value<bool>()) throw new InvalidOperationException(root["message"]?.ToString() ?? "Сервер обновлений вернул ошибку.");

            // Three key names are accepted, tried in this order; the first non-null token wins
            // even if it then fails to parse.
            var versionToken = root["version"] ?? root["remoteVersion"] ?? root["launcher_version"];
            if (!Version.TryParse(versionToken?.ToString(), out var parsedVersion))
                throw new InvalidOperationException("В ответе сервера не указана корректная версия обновления.");

            // Equal versions are not an update: for current 1.2.0 and remote 1.2.0, Available is
            // false and Parse returns here without reading files.
            var manifest = new Manifest { Version = parsedVersion, Available = parsedVersion > currentVersion };
            if (!manifest.Available) return manifest;

            // Falls back to a default executable name when entryPoint is omitted; whichever value
            // is used must match one of the file paths checked after the loop.
            manifest.EntryPoint = SafeRelativePath(root["entryPoint"]?.ToString() ?? "SybeMex Launcher.exe", "точка запуска");
            var files = root["files"] as JArray ?? throw new InvalidOperationException("В манифесте обновления отсутствует список файлов.");
            // Both an empty list and one with more than 10000 entries are rejected.
            if (files.Count == 0 || files.Count > 10000) throw new InvalidOperationException("Некорректное количество файлов обновления.");
            // Case-insensitive, so 'A.dll' and 'a.dll' count as the same path.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long totalSize = 0;
            foreach (var item in files)
            {
                var entry = item as JObject ?? throw new InvalidOperationException("Некорректная запись файла обновления.");
                var rawPath = (entry["path"] ?? entry["local_path"] ?? entry["filePath"])?.ToString() ?? "";
                var fileName = entry["file_name"]?.ToString();
                // Validation is skipped when only file_name is given, because SafeRelativePath
                // rejects an empty string; the name alone then becomes the path below.
                var relative = string.IsNullOrWhiteSpace(rawPath) && !string.IsNullOrWhiteSpace(fileName) ? "" : SafeRelativePath(rawPath, "файл");
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    if (fileName.Contains("/") || fileName.Contains("\\") || fileName == "." || fileName == "..")
                        throw new InvalidOperationException("Некорректное имя файла обновления.");
                    // Example: path 'lib' with file_name 'x.dll' yields 'lib/x.dll', which is then
                    // revalidated as a whole so the length limit and segment rules apply to the
                    // combined path.
                    relative = string.IsNullOrEmpty(relative) ? fileName : relative.TrimEnd('/') + "/" + fileName;
                    relative = SafeRelativePath(relative, "файл");
                }
                // Duplicates are detected on the normalized path, so 'lib\a.dll' and 'lib/a.dll'
                // collide.
                if (!known.Add(relative)) throw new InvalidOperationException("Манифест содержит повторяющийся путь: " + relative);
                var url = entry["url"]?.ToString()
                          ?? entry["cdn_url"]?.ToString()
                          ?? entry["download_url"]?.ToString()
                          ?? entry["remote_url"]?.ToString();
                // Only absolute HTTPS URLs pass; the normalized AbsoluteUri, not the raw string,
                // is stored.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !AllowedDownloadUri(uri))
                    throw new InvalidOperationException("Небезопасный адрес загрузки обновления.");
                var sizeToken = entry["size"] ?? entry["fileSize"];
                // The size may arrive as a number or a numeric string; missing, non-numeric,
                // negative and over-limit values all fail.
                if (sizeToken == null || !long.TryParse(sizeToken.ToString(), out var size) || size < 0 || size > MaxFileSize)
                    throw new InvalidOperationException("Некорректный размер файла обновления: " + relative);
                // checked makes an arithmetic overflow throw OverflowException instead of wrapping
                // the total.
                totalSize = checked(totalSize + size);
                if (totalSize > MaxPackageSize) throw new InvalidOperationException("Обновление превышает допустимый размер.");
                // A missing hash becomes an empty string and fails the length test; lowercasing
                // matches the lowercase output of Hash.
                var hash = (entry["sha256"]?.ToString() ?? "").ToLowerInvariant();
                // Exactly 64 hex characters, the text form of a 32-byte SHA-256 digest.
                if (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c)))
                    throw new InvalidOperationException("Некорректная контрольная сумма файла: " + relative);
                manifest.Files.Add(new UpdateFile { Path = relative, Url = uri.AbsoluteUri, Hash = hash, Size = size });
            }
            // Runs after the loop against the collected paths, so an update without the launcher
            // executable is refused.
            if (!known.Contains(manifest.EntryPoint))
                throw new InvalidOperationException("В пакете обновления отсутствует исполняемый файл лаунчера.");
            return manifest;
        }

        /// <summary>
        /// Each run gets its own folder named from the version plus a GUID, so repeated attempts
        /// never share files.
        /// </summary>
        public async Task<StagedUpdate> DownloadAsync(Manifest manifest, CancellationToken token = default)
        {
            if (manifest == null || !manifest.Available) throw new InvalidOperationException("Нет доступного обновления для установки.");
            var root = Path.Combine(SettingsStore.DataDirectory, "Updates", manifest.Version + "-" + Guid.NewGuid().ToString("N"));
            var payload = Path.Combine(root, "payload");
            Directory.CreateDirectory(payload);
            try
            {
                foreach (var file in manifest.Files)
                {
                    token.ThrowIfCancellationRequested();
                    // SafeTarget resolves the full path and confirms it stays inside the payload
                    // folder, on top of Parse's textual checks.
                    var target = SafeTarget(payload, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    var part = target + ".part";
                    // A leftover .part file is removed because the stream below opens with
                    // CreateNew, which fails when the file exists.
                    if (File.Exists(part)) File.Delete(part);
                    using (var response = await _api.GetFileAsync(file.Url, 0, token).ConfigureAwait(false))
                    {
                        // The response's request URI is checked as well, so a final address that
                        // is not HTTPS is refused.
                        var finalUri = response.RequestMessage?.RequestUri;
                        if (finalUri == null || !AllowedDownloadUri(finalUri)) throw new InvalidOperationException("Сервер перенаправил загрузку на небезопасный адрес.");
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                            await input.CopyToAsync(output, 81920, token).ConfigureAwait(false);
                    }
                    // Length is compared before hashing, so a truncated or oversized download
                    // fails without reading it again; only a file passing both checks is renamed
                    // to its final name.
                    var info = new FileInfo(part);
                    if (info.Length != file.Size) throw new InvalidOperationException("Размер скачанного файла не совпадает с манифестом: " + file.Path);
                    if (!string.Equals(Hash(part), file.Hash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Контрольная сумма скачанного файла не совпадает: " + file.Path);
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(part, target);
                }
                return new StagedUpdate { Root = root, Payload = payload, Manifest = manifest };
            }
            catch
            {
                // Any failure or cancellation discards the whole staging root, including files
                // already verified, then rethrows the original exception.
                TryDelete(root);
                throw;
            }
        }

        /// <summary>
        /// Expects the StagedUpdate from DownloadAsync and the running launcher's process id; it
        /// returns right after starting PowerShell, without waiting for the install.
        /// </summary>
        public void Schedule(StagedUpdate staged, string installationDirectory, int processId)
        {
            if (staged == null || !Directory.Exists(staged.Payload)) throw new InvalidOperationException("Подготовленные файлы обновления не найдены.");
            installationDirectory = Path.GetFullPath(installationDirectory);
            if (!Directory.Exists(installationDirectory)) throw new DirectoryNotFoundException("Каталог лаунчера не найден.");
            var script = Path.Combine(staged.Root, "apply-update.ps1");
            var log = Path.Combine(staged.Root, "apply-update.log");
            // Written with a UTF-8 byte-order mark so Windows PowerShell reads non-ASCII paths as
            // UTF-8.
            File.WriteAllText(script, BuildApplyScript(installationDirectory, staged.Payload, staged.Manifest.EntryPoint, processId, log), new UTF8Encoding(true));
            // Bypass lets the generated, unsigned script run whatever the machine's execution
            // policy is; the window is hidden.
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(script),
                UseShellExecute = true,
                WorkingDirectory = staged.Root,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // The runas verb requests elevation, which requires UseShellExecute true; it is used
            // only when a probe file cannot be created in the install folder or in its parent,
            // where the script creates the backup.
            if (!CanWrite(installationDirectory) || !CanWrite(BackupParent(installationDirectory))) startInfo.Verb = "runas";
            var process = Process.Start(startInfo);
            if (process == null) throw new InvalidOperationException("Не удалось запустить установку обновления.");
            // Dispose only releases the process handle; the script keeps running and waits for the
            // launcher to exit.
            process.Dispose();
            Log.Info("Launcher update staged: " + staged.Manifest.Version + "; script=" + script);
        }

        /// <summary>
        /// All paths are embedded as single-quoted PowerShell literals via Q, so PowerShell does
        /// not expand them; the process id is an int and needs no quoting. The backup is a sibling
        /// of the install folder: for 'C:\Games\App\' the trailing backslash is trimmed, so
        /// GetDirectoryName gives 'C:\Games'.
        /// </summary>
        internal static string BuildApplyScript(string installationDirectory, string payload, string entryPoint, int processId, string log)
        {
            string app = Q(installationDirectory), src = Q(payload),
                   entry = Q(entryPoint.Replace('/', '\\')), logPath = Q(log),
                   backup = Q(Path.Combine(BackupParent(installationDirectory),
                                           ".iw-launcher-backup-" + Guid.NewGuid().ToString("N")));
            // The script waits up to 180 seconds for the launcher to exit, copies the install
            // folder to the backup, copies the payload over it and starts the entry point.
            // ErrorActionPreference Stop turns cmdlet errors into exceptions; any failure after a
            // complete backup empties the install folder and restores the backup, while a backup
            // that failed partway is only removed, since nothing was copied over the install
            // folder yet; either way the launcher is started again. Files absent from the payload
            // stay in place on success because the payload is copied over rather than replacing
            // the folder. Write-UpdateLog retries up to 20 times, 50 ms apart, and then gives up
            // silently.
            return
"$ErrorActionPreference = 'Stop'\n" +
"$app = " + app + "\n" +
"$payload = " + src + "\n" +
"$entryRelative = " + entry + "\n" +
"$backup = " + backup + "\n" +
"$log = " + logPath + "\n" +
"$launcherPid = " + processId + "\n" +
"$backupComplete = $false\n" +
"function Write-UpdateLog([string]$message) {\n" +
"    for ($attempt = 0; $attempt -lt 20; $attempt++) {\n" +
"        try { Add-Content -LiteralPath $log -Value ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ' ' + $message) -Encoding UTF8 -ErrorAction Stop; return }\n" +
"        catch { Start-Sleep -Milliseconds 50 }\n" +
"    }\n" +
"}\n" +
"function Copy-Tree([string]$from, [string]$to) {\n" +
"    New-Item -ItemType Directory -Path $to -Force | Out-Null\n" +
"    Get-ChildItem -LiteralPath $from -Force | ForEach-Object {\n" +
"        Copy-Item -LiteralPath $_.FullName -Destination $to -Recurse -Force -ErrorAction Stop\n" +
"    }\n" +
"}\n" +
"function Start-UpdatedLauncher {\n" +
"    $entry = Join-Path $app $entryRelative\n" +
"    if (-not (Test-Path -LiteralPath $entry -PathType Leaf)) { throw 'Launcher entry point is missing.' }\n" +
"    Start-Process -FilePath $entry -WorkingDirectory $app -ErrorAction Stop | Out-Null\n" +
"}\n" +
"try {\n" +
"    Write-UpdateLog 'Waiting for launcher to close.'\n" +
"    if ($launcherPid -gt 0) {\n" +
"        Wait-Process -Id $launcherPid -Timeout 180 -ErrorAction SilentlyContinue\n" +
"        if (Get-Process -Id $launcherPid -ErrorAction SilentlyContinue) { throw 'Launcher did not close in time.' }\n" +
"    }\n" +
"    Write-UpdateLog 'Creating backup.'\n" +
"    Copy-Tree $app $backup\n" +
"    $backupComplete = $true\n" +
"    Write-UpdateLog 'Applying verified files.'\n" +
"    Copy-Tree $payload $app\n" +
"    Start-UpdatedLauncher\n" +
"    Remove-Item -LiteralPath $backup -Recurse -Force -ErrorAction SilentlyContinue\n" +
"    Write-UpdateLog 'UPDATE_OK'\n" +
"    exit 0\n" +
"}\n" +
"catch {\n" +
"    Write-UpdateLog ('UPDATE_ERROR ' + $_.Exception.Message)\n" +
"    if (Test-Path -LiteralPath $backup) {\n" +
"        try {\n" +
"            Write-UpdateLog 'ROLLBACK started.'\n" +
"            if ($backupComplete) {\n" +
"                Get-ChildItem -LiteralPath $app -Force | Remove-Item -Recurse -Force -ErrorAction Stop\n" +
"                Copy-Tree $backup $app\n" +
"            }\n" +
"            Start-UpdatedLauncher\n" +
"            Remove-Item -LiteralPath $backup -Recurse -Force -ErrorAction SilentlyContinue\n" +
"            Write-UpdateLog 'ROLLBACK_OK'\n" +
"        }\n" +
"        catch { Write-UpdateLog ('ROLLBACK_ERROR ' + $_.Exception.Message) }\n" +
"    }\n" +
"    exit 1\n" +
"}\n";
        }

        /// <summary>
        /// Folder in which the apply script creates the backup, and which Schedule probes as well:
        /// the parent of the install folder, or the install folder itself when it has none.
        /// </summary>
        static string BackupParent(string installationDirectory) { return Path.GetDirectoryName(installationDirectory.TrimEnd('\\')) ?? installationDirectory; }
        /// <summary>
        /// Uri reports schemes in lowercase, so an exact comparison with "https" is enough.
        /// </summary>
        static bool AllowedDownloadUri(Uri uri) { return uri.Scheme == Uri.UriSchemeHttps; }
        /// <summary>
        /// Backslashes become forward slashes; empty paths, paths over 240 characters, rooted
        /// paths, any colon, NUL, and empty, '.' or '..' segments are rejected. Example:
        /// 'lib\x.dll' returns 'lib/x.dll', while 'lib//x.dll' fails on its empty segment and
        /// '../x.dll' fails on '..'.
        /// </summary>
        static string SafeRelativePath(string path, string description)
        {
            path = (path ?? "").Trim().Replace('\\', '/');
            if (path.Length == 0 || path.Length > 240 || path.StartsWith("/", StringComparison.Ordinal) || path.Contains(":") || path.IndexOf('\0') >= 0)
                throw new InvalidOperationException("Небезопасный относительный путь: " + description + ".");
            var parts = path.Split(new[] { '/' });
            if (parts.Any(part => part.Length == 0 || part == "." || part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                throw new InvalidOperationException("Небезопасный относительный путь: " + description + ".");
            return string.Join("/", parts);
        }
        /// <summary>
        /// The trailing separator on the prefix keeps a sibling such as 'payload2' from matching
        /// 'payload'.
        /// </summary>
        static string SafeTarget(string root, string relative)
        {
            var combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Файл обновления выходит за пределы каталога установки.");
            return combined;
        }
        /// <summary>
        /// Writes and deletes a uniquely named probe file; access-denied and I/O errors both mean
        /// not writable, while other exceptions propagate.
        /// </summary>
        static bool CanWrite(string directory)
        {
            var test = Path.Combine(directory, ".launcher-write-" + Guid.NewGuid().ToString("N") + ".tmp");
            try { File.WriteAllText(test, "test"); File.Delete(test); return true; }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
        }
        /// <summary>
        /// Returns 64 lowercase hex characters, the same form Parse stores.
        /// </summary>
        static string Hash(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Builds a PowerShell single-quoted literal: embedded quotes are doubled, so it's becomes
        /// 'it''s', and null becomes ''.
        /// </summary>
        static string Q(string value) { return "'" + (value ?? "").Replace("'", "''") + "'"; }
        /// <summary>
        /// Wraps the value in double quotes so a script path containing spaces stays one
        /// command-line argument.
        /// </summary>
        static string Quote(string value) { return "\"" + value + "\""; }
        /// <summary>
        /// Recursive delete whose errors are swallowed, so cleanup never replaces the exception
        /// being rethrown.
        /// </summary>
        static void TryDelete(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }

        /// <summary>
        /// EntryPoint and Files are filled only when Available is true.
        /// </summary>
        internal sealed class Manifest
        {
            public Version Version;
            public string EntryPoint;
            public bool Available;
            public readonly List<UpdateFile> Files = new List<UpdateFile>();
        }

        /// <summary>
        /// Path uses forward slashes and Hash is lowercase hex, as produced by Parse.
        /// </summary>
        internal sealed class UpdateFile
        {
            public string Path;
            public string Url;
            public string Hash;
            public long Size;
        }

        /// <summary>
        /// Payload lies inside Root; Schedule also writes the script and its log into Root.
        /// </summary>
        internal sealed class StagedUpdate
        {
            public string Root;
            public string Payload;
            public Manifest Manifest;
        }
    }
}
