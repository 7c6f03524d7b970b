/*
 * Keeps the patcher executable current and starts the game through a pipe handshake.
 * PatcherSelfUpdate fetches small release metadata (version, size, SHA-256) and compares it with
 * the running assembly's version. When the release is newer, it downloads a uniquely named
 * candidate beside the executable, verifies it, and starts it with a completion flag and its own
 * process id. Running as the candidate, CompleteAsync waits for the old process to exit, checks
 * the metadata again, swaps a verified copy in under the installed name with a backup, and
 * relaunches it. LaunchGate starts the game with a per-launch pipe name and requires the game to
 * echo a random ticket back.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ralraren.Patcher;

internal static class PatcherSelfUpdate
{
    internal const string Name = "Ralraren-Patcher.exe";
    private const string Root = "https://pay.launcher.example/patcher/";
    /// <summary>
    /// Redirects are not followed, so a 3xx answer reaches EnsureSuccessStatusCode and throws
    /// instead of being fetched from elsewhere.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false });
    /// <summary>
    /// Only the first three parts are compared; Comparable drops the revision before each
    /// comparison with published versions.
    /// </summary>
    private static readonly Version Current = typeof(PatcherSelfUpdate).Assembly.GetName().Version!;

    internal sealed record LauncherRelease(string Version, long Size, string Sha256);

    internal static async Task<LauncherRelease?> ReadAsync()
    {
        // The random query value and the no-cache, no-store headers ask for fresh metadata on
        // every call rather than a cached copy.
        using var request = new HttpRequestMessage(HttpMethod.Get, Root + "launcher.json?v=" + Guid.NewGuid().ToString("N"));
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        // A declared length over 16 KiB is rejected early; when no length is sent, the bounded
        // read below enforces the same limit.
        if (response.Content.Headers.ContentLength is > 16 * 1024)
            throw new InvalidDataException("Launcher metadata too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        // The buffer is one byte larger than the limit. Reading stops at end of stream or when the
        // buffer is full, because a zero-length read returns 0. So count equal to 16385 means the
        // body was too large.
        var bytes = new byte[16 * 1024 + 1];
        var count = 0;
        int read;
        while ((read = await stream.ReadAsync(bytes.AsMemory(count), timeout.Token)) > 0)
            count += read;
        if (count == bytes.Length) throw new InvalidDataException("Launcher metadata too large.");
        var release = JsonSerializer.Deserialize<LauncherRelease>(bytes.AsSpan(0, count), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (release is null || !Version.TryParse(release.Version, out var version) || version.Build < 0 || version.Revision != -1
            || release.Version != version.ToString(3) || release.Size is < 1 or > 200_000_000 || !IsSha256(release.Sha256))
            throw new InvalidDataException("Ungültige Patcher-Version / Invalid launcher release.");
        return release;
    }

    /// <summary>
    /// Either hex case is accepted; IsVerifiedAsync compares hashes case-insensitively.
    /// </summary>
    internal static bool IsSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    private static Version Comparable(Version version) => new(version.Major, version.Minor, version.Build);
    /// <summary>
    /// This reads the file's version resource, a different source from the assembly version behind
    /// Current.
    /// </summary>
    private static Version FileVersion(string path)
    {
        var version = FileVersionInfo.GetVersionInfo(path);
        return new(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart);
    }

    internal static async Task<bool> IsVerifiedAsync(string file, LauncherRelease release, CancellationToken token = default)
    {
        // Checking the length first avoids hashing a file that cannot match.
        if (!File.Exists(file) || new FileInfo(file).Length != release.Size) return false;
        await using var input = File.OpenRead(file);
        var hash = await SHA256.HashDataAsync(input, token);
        return Convert.ToHexString(hash).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false when the installed file already is the published release and its hash matches.
    /// Returns true once a verified candidate has been started. Every other outcome throws,
    /// including metadata older than the running version.
    /// </summary>
    internal static async Task<bool> EnsureCurrentAsync()
    {
        var installed = Environment.ProcessPath ?? throw new IOException("Launcher path is unavailable.");
        // ReadAsync throws rather than returning null, so the result is always a validated release
        // here.
        var release = (await ReadAsync())!;
        var published = Version.Parse(release.Version);
        if (!Path.GetFileName(installed).Equals(Name, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Patcher-Dateiname muss Ralraren-Patcher.exe sein / The launcher must be named Ralraren-Patcher.exe.");
        if (published < Comparable(Current)) throw new InvalidDataException("Veraltete Patcher-Metadaten / Stale launcher metadata.");
        if (published == Comparable(Current))
        {
            if (!await IsVerifiedAsync(installed, release))
                throw new InvalidDataException("Patcher-Prüfsumme falsch. Lade den Patcher erneut. / Launcher hash mismatch. Download the launcher again.");
            return false;
        }

        var folder = Path.GetDirectoryName(installed)!;
        // A fresh name per attempt; CreateNew below fails rather than overwrite an existing file.
        var candidate = Path.Combine(folder, "Ralraren-Patcher.update-" + Guid.NewGuid().ToString("N") + ".exe");
        var handedOff = false;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(8));
            using var response = await Http.GetAsync(Root + "launchers/" + release.Version + "/" + Name, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            // Without a Content-Length header, only the running total below bounds the download.
            if (response.Content.Headers.ContentLength is { } expected && expected != release.Size)
                throw new InvalidDataException("Unexpected launcher download size.");
            await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            await using (var output = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                var buffer = new byte[65536];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0)
                {
                    total += read;
                    if (total > release.Size)
                        throw new InvalidDataException("Launcher download exceeds expected size.");
                    await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                }
            }
            // Size, hash and the candidate's file version must all agree with the metadata before
            // it is run.
            if (!await IsVerifiedAsync(candidate, release, timeout.Token) || FileVersion(candidate) != published)
                throw new InvalidDataException("Launcher download failed verification.");
            var psi = new ProcessStartInfo(candidate) { UseShellExecute = false, WorkingDirectory = folder };
            psi.ArgumentList.Add("--complete-launcher-update");
            // The helper receives this process id so it can wait for this process to exit before
            // replacing its file.
            psi.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            using var helper = Process.Start(psi) ?? throw new IOException("Unable to start launcher updater.");
            // Set only after the helper has started, so the finally block keeps the candidate; any
            // earlier exception deletes it.
            handedOff = true;
            return true;
        }
        finally
        {
            if (!handedOff && File.Exists(candidate)) File.Delete(candidate);
        }
    }

    /// <summary>
    /// Runs inside the candidate, which must still carry its update-prefixed name.
    /// </summary>
    internal static async Task CompleteAsync(int oldPid)
    {
        var candidate = Environment.ProcessPath ?? throw new IOException("Launcher path is unavailable.");
        var candidateName = Path.GetFileName(candidate);
        if (!candidateName.StartsWith("Ralraren-Patcher.update-", StringComparison.OrdinalIgnoreCase)
            || !candidateName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Invalid update handoff.");
        var folder = Path.GetDirectoryName(candidate)!;
        var installed = Path.Combine(folder, Name);
        Process? oldProcess = null;
        // An id with no running process throws ArgumentException and is treated as already exited;
        // disposing a null process in using is allowed.
        try { oldProcess = Process.GetProcessById(oldPid); } catch (ArgumentException) { }
        using (oldProcess)
        {
            if (oldProcess is { HasExited: false })
            {
                // The process must be the installed executable, so an unrelated process that
                // reused the id is not waited on. The wait throws if it takes over 20 seconds.
                if (!string.Equals(oldProcess.MainModule?.FileName, installed, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Unexpected launcher process.");
                using var exiting = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                await oldProcess.WaitForExitAsync(exiting.Token);
            }
        }
        var release = (await ReadAsync())!;
        // Here Current is the candidate's own version, so the metadata must still name exactly
        // this build and the candidate must still match its hash.
        if (Version.Parse(release.Version) != Comparable(Current) || !await IsVerifiedAsync(candidate, release))
            throw new InvalidDataException("Launcher release changed; reopen the existing patcher to retry.");
        var copy = Path.Combine(folder, "Ralraren-Patcher.install-" + Guid.NewGuid().ToString("N") + ".tmp");
        var backup = Path.Combine(folder, "Ralraren-Patcher.backup-" + Guid.NewGuid().ToString("N") + ".bak");
        try
        {
            // The candidate is the running executable, so it is copied, and the copy is verified
            // again before File.Replace swaps it in and keeps the old file as backup.
            File.Copy(candidate, copy);
            if (!await IsVerifiedAsync(copy, release)) throw new InvalidDataException("Launcher copy failed verification.");
            File.Replace(copy, installed, backup);
            try
            {
                var psi = new ProcessStartInfo(installed) { WorkingDirectory = folder, UseShellExecute = false };
                using var reopened = Process.Start(psi) ?? throw new IOException("Unable to reopen launcher.");
            }
            catch
            {
                // If the relaunch fails, the backup is put back under the installed name before
                // the error is rethrown.
                File.Replace(backup, installed, null);
                throw;
            }
        }
        finally
        {
            // The copy remains only if File.Replace did not consume it.
            if (File.Exists(copy)) File.Delete(copy);
        }
    }
}

internal static class LaunchGate
{
    internal static async Task StartAsync(string exe, string root)
    {
        // A fresh pipe name per launch, reachable by the current user only.
        var name = "Ralraren-gate-" + Guid.NewGuid().ToString("N");
        // Only one client can connect, and only processes of the same user.
        await using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = root };
        psi.ArgumentList.Add("--launcher-pipe");
        psi.ArgumentList.Add(name);
        using var game = Process.Start(psi) ?? throw new IOException("Unable to start Ralraren.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var connected = pipe.WaitForConnectionAsync(timeout.Token);
        // Throws if the game exits first or does not connect within 30 seconds.
        if (await Task.WhenAny(connected, game.WaitForExitAsync(timeout.Token)) != connected || !connected.IsCompletedSuccessfully)
            throw new IOException("Ralraren hat sich nicht mit dem Patcher verbunden / Ralraren did not connect to the launcher.");
        // 32 random bytes give a 64-character hex ticket.
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        using var reader = new StreamReader(pipe, leaveOpen: true);
        // AutoFlush sends the ticket right away, before the reply is awaited.
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync(ticket);
        // The game must answer with the same ticket.
        if (await reader.ReadLineAsync(timeout.Token) != ticket)
            throw new InvalidDataException("Ungültige Startbestätigung / Invalid launch handshake.");
    }
}
