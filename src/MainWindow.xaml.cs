/*
 * Runs a launcher window that keeps the game client folder in line with a remote JSON manifest,
 * shows changelog entries and channel status, and starts the client. On load, CheckAndUpdateAsync
 * first lets PatcherSelfUpdate replace the launcher. It then fetches the manifest, filters it
 * through ValidateManifest and compares each listed file under ClientRoot by size and SHA-256.
 * Files that differ are streamed into temp files, verified and moved into place, and a final pass
 * rehashes every published file before _updatesReady is set. That flag enables Play through
 * SetBusy, _busy serializes runs, and T picks German or English for every UI string from _english.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace Ralraren.Patcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Changelog record read from changelog.json. German and English hold the bullet lines for each
    /// language, and RenderChanges and HistoryButton_Click pick one list by _english.
    /// </summary>
    private sealed class ChangeEntry { public string Title { get; set; } = ""; public List<string> German { get; set; } = new(); public List<string> English { get; set; } = new(); }
    /// <summary>
    /// Manifest root. Version must parse as System.Version and LaunchProtocol must be 0 or 1, or
    /// ValidateManifest rejects it. Protocol 1 routes the launch through LaunchGate.
    /// </summary>
    private sealed class PatchManifest { public string? Version { get; set; } public int LaunchProtocol { get; set; } public List<PatchFile> Files { get; set; } = new(); }
    /// <summary>
    /// Path is a forward-slash path relative to ClientRoot. Size and Sha256 (hex digest) are
    /// compared against the local file before and after download.
    /// </summary>
    private sealed class PatchFile { public string Path { get; set; } = ""; public long Size { get; set; } public string Sha256 { get; set; } = ""; }
    private const string ManifestUrl = "https://updates.example/patcher/manifest.json";
    private const string PatchFilesUrl = "https://updates.example/patcher/files/";
    /// <summary>
    /// One shared client serves the manifest, file and changelog requests. Redirects are not
    /// followed, so a 3xx response fails EnsureSuccessStatusCode. Each call also sets its own limit
    /// through a token source.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
    private bool _english;
    /// <summary>
    /// Set for the whole of CheckAndUpdateAsync. It blocks re-entry, the Play handler and closing
    /// the window through the close button.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True only after the full verification pass succeeds. A new run and every exception reset it.
    /// </summary>
    private bool _updatesReady;
    private List<ChangeEntry> _changes = new();
    /// <summary>
    /// Probes both channel ports every 30 seconds and is stopped in Closed.
    /// </summary>
    private readonly DispatcherTimer _serverStatusTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private const string PortalUrl = "https://portal.example/";
    private const string DiscordUrl = "https://discord.gg/example";
    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = $"Version {Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0"}";
        ApplyLanguage();
        _serverStatusTimer.Tick += async (_, _) => await RefreshServerStatusAsync();
        // The changelog, the status polling and the update check wait for Loaded. The first status
        // refresh is not awaited, so the update check starts at once instead of after up to four
        // seconds of port probes.
        Loaded += async (_, _) =>
        {
            LoadChanges();
            _serverStatusTimer.Start();
            _ = RefreshServerStatusAsync();
            await CheckAndUpdateAsync(automatic: true);
        };
        Closed += (_, _) => _serverStatusTimer.Stop();
    }
    /// <summary>
    /// Install folder of the running executable without its trailing separator. Appending one
    /// separator gives the prefix that the download loop requires.
    /// </summary>
    private string ClientRoot => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    /// <summary>
    /// Runs the full check, update and optional launch, and returns at once if a run is active.
    /// Every failure lands in the catch, which shows a generic text for HttpRequestException and
    /// the exception message otherwise.
    /// </summary>
    private async Task CheckAndUpdateAsync(bool automatic, bool launch = false)
    {
        if (_busy) return;
        _busy = true; _updatesReady = false; SetBusy(true);
        UpdateProgress.Value = 0; ProgressText.Text = "";
        SetStatus(T("Prüfe verfügbare Updates …", "Checking for updates …"));
        try
        {
            // When the launcher itself is being replaced, this window closes without touching game
            // files.
            if (await PatcherSelfUpdate.EnsureCurrentAsync())
            {
                Close();
                return;
            }

            using var metadataTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // A new GUID query value on each request makes every URL unique, so caches along the
            // way do not serve an older manifest.
            using var response = await Http.GetAsync($"{ManifestUrl}?v={Guid.NewGuid():N}", HttpCompletionOption.ResponseHeadersRead, metadataTimeout.Token);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(metadataTimeout.Token);
            // Property names match case-insensitively, so a "files" key fills Files.
            var manifest = await JsonSerializer.DeserializeAsync<PatchManifest>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, metadataTimeout.Token);
            // A JSON null manifest reaches ValidateManifest, whose manifest?.Files test throws
            // InvalidDataException for it.
            var files = ValidateManifest(manifest!);
            var updates = new List<PatchFile>();
            foreach (var file in files)
            {
                if (!IsSafeRelativePath(file.Path) || string.IsNullOrWhiteSpace(file.Sha256) || file.Size < 0) throw new InvalidDataException("The update manifest contains an invalid file entry.");
                // SafeTarget throws if any existing segment of the path is a reparse point, such
                // as a symbolic link or junction.
                var target = SafeTarget(file.Path);
                // A file is queued when it is missing or its length or hash differs. The length
                // test runs first, so a hash is computed only for files of the expected size.
                if (!File.Exists(target) || new FileInfo(target).Length != file.Size || !await HasHashAsync(target, file.Sha256)) updates.Add(file);
            }

            if (updates.Count == 0)
            {
                UpdateProgress.Value = 100;
                SetStatus(T("Dein Client ist aktuell.", "Your client is up to date."));
                DetailText.Text = T($"Version {manifest!.Version ?? "aktuell"}. Alle geprüften Dateien stimmen überein.", $"Version {manifest!.Version ?? "current"}. All checked files match.");
            }
            else
            {
                // Updating is refused while a process named Ralraren runs. This is checked only
                // when files actually need replacing.
                if (Process.GetProcessesByName("Ralraren").Length > 0)
                    throw new InvalidOperationException(T("Bitte schließe Ralraren vor der Aktualisierung.", "Please close Ralraren before updating."));
                // Sum of all queued sizes, kept at least 1 so the percentage never divides by zero
                // when every queued file is empty.
                long totalBytes = Math.Max(1, updates.Sum(x => x.Size));
                long downloaded = 0;
                // The stopwatch and sample fields drive the speed estimate across all files of the
                // run, not per file.
                var speedTimer = Stopwatch.StartNew();
                TimeSpan speedSampleTime = speedTimer.Elapsed;
                long speedSampleBytes = 0;
                double smoothedBytesPerSecond = 0;
                for (int index = 0; index < updates.Count; index++)
                {
                    var file = updates[index];
                    SetStatus(T($"Lade Update {index + 1} von {updates.Count} …", $"Downloading update {index + 1} of {updates.Count} …"));
                    DetailText.Text = file.Path;
                    // Each path segment is escaped separately and rejoined with '/'. For example,
                    // "data/my file.pak" becomes files/data/my%20file.pak under PatchFilesUrl,
                    // while the slashes stay separators.
                    var url = new Uri(new Uri(PatchFilesUrl), string.Join("/", file.Path.Split('/').Select(Uri.EscapeDataString)));
                    var target = Path.GetFullPath(SafeTarget(file.Path));
                    // The resolved path must start with ClientRoot plus a separator, so a path
                    // equal to ClientRoot or outside it is refused.
                    if (!target.StartsWith(ClientRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsafe update destination.");
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // The temp file sits beside its target. The GUID suffix keeps its name unique,
                    // and FileMode.CreateNew fails if that name already exists.
                    var temp = target + ".evrolor-update-" + Guid.NewGuid().ToString("N");
                    try
                    {
                        // Each file gets 20 minutes for its headers and its whole body.
                        using var fileTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(20));
                        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, fileTimeout.Token);
                        resp.EnsureSuccessStatusCode();
                        await using var input = await resp.Content.ReadAsStreamAsync(fileTimeout.Token);
                        await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true))
                        {
                            var buffer = new byte[64 * 1024]; long thisFileBytes = 0; int read;
                            while ((read = await input.ReadAsync(buffer, fileTimeout.Token)) > 0)
                            {
                                thisFileBytes += read;
                                // Stops as soon as the stream passes the manifest size instead of
                                // writing on. A short stream is caught by the length check after
                                // the loop.
                                if (thisFileBytes > file.Size) throw new InvalidDataException("Update exceeds expected size.");
                                await output.WriteAsync(buffer.AsMemory(0, read), fileTimeout.Token);
                                var completedBytes = downloaded + thisFileBytes;
                                // Capped at 99 until the whole run finishes. For example, 3 MB
                                // done of 10 MB queued gives 30.
                                var percent = Math.Min(99, completedBytes * 100.0 / totalBytes);
                                var sampleElapsed = speedTimer.Elapsed - speedSampleTime;
                                // Speed is resampled at most every 0.35 s, and each new sample is
                                // blended 45% with 55% of the previous estimate. For example, an
                                // old 2 MB/s and a new 4 MB/s give 2.9 MB/s.
                                if (sampleElapsed.TotalSeconds >= 0.35)
                                {
                                    var instantBytesPerSecond = (completedBytes - speedSampleBytes) / sampleElapsed.TotalSeconds;
                                    smoothedBytesPerSecond = smoothedBytesPerSecond <= 0 ? instantBytesPerSecond : (smoothedBytesPerSecond * 0.55) + (instantBytesPerSecond * 0.45);
                                    speedSampleBytes = completedBytes;
                                    speedSampleTime = speedTimer.Elapsed;
                                }
                                else if (smoothedBytesPerSecond <= 0 && speedTimer.Elapsed.TotalSeconds > 0.05)
                                {
                                    // Before the first full sample, and once 50 ms have passed,
                                    // shows the average so far instead of 0 B/s.
                                    smoothedBytesPerSecond = completedBytes / speedTimer.Elapsed.TotalSeconds;
                                }
                                UpdateProgress.Value = percent;
                                ProgressText.Text = $"{percent:0}% · {FormatSpeed(smoothedBytesPerSecond)}";
                            }
                        }
                        // The temp file is checked by length and SHA-256 before anything is
                        // replaced. A failed download therefore leaves the existing target as it
                        // was, and finally removes the temp file.
                        if (new FileInfo(temp).Length != file.Size || !await HasHashAsync(temp, file.Sha256))
                            throw new InvalidDataException(T("Dateiprüfung fehlgeschlagen: ", "File verification failed: ") + file.Path);
                        // downloaded grows by the manifest size only after a successful move. That
                        // total is the base for the next file's progress.
                        File.Move(temp, target, overwrite: true); downloaded += file.Size;
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                UpdateProgress.Value = 100; ProgressText.Text = "100%";
                SetStatus(T("Updates erfolgreich installiert.", "Updates installed successfully."));
                DetailText.Text = T($"{updates.Count} Datei(en) aktualisiert. Der Client ist startbereit.", $"{updates.Count} file(s) updated. The client is ready to launch.");
            }
            // Every published file is rehashed even when nothing was downloaded, so each run reads
            // the whole client.
            SetStatus(T("Prüfe alle installierten Spieldateien …", "Verifying all installed game files …"));
            foreach (var file in files)
            {
                var target = SafeTarget(file.Path);
                if (!File.Exists(target) || new FileInfo(target).Length != file.Size || !await HasHashAsync(target, file.Sha256)) throw new InvalidDataException("Verification failed: " + file.Path);
            }
            // Set only once every file has passed, which is what lets SetBusy enable Play.
            _updatesReady = true;
            if (launch)
            {
                // Under protocol 1, LaunchGate.StartAsync starts the client. Under protocol 0, the
                // executable is started directly in ClientRoot, and its Process handle is disposed
                // at once without waiting for exit.
                var exe = SafeTarget("Ralraren.exe");
                if (manifest!.LaunchProtocol == 1)
                    await LaunchGate.StartAsync(exe, ClientRoot);
                else
                {
                    var launched = new ProcessStartInfo(exe) { WorkingDirectory = ClientRoot, UseShellExecute = false };
                    using var _ = Process.Start(launched) ?? throw new IOException("Unable to start Ralraren.");
                }
                Close();
            }
            SetStatus(T("Dein Client ist aktuell.", "Your client is up to date."));
            ProgressText.Text = "100%";
            StatusDot.Fill = new SolidColorBrush(Color.FromRgb(83, 201, 60));
            // Play is switched off here, but the finally block then calls SetBusy(false), which
            // turns it back on because _updatesReady is now true.
            PlayButton.IsEnabled = false;
        }
        catch (Exception ex)
        {
            _updatesReady = false;
            SetStatus(T("Update-Prüfung fehlgeschlagen.", "Update check failed."));
            // Network failures get a fixed localized hint. Other exceptions, including the
            // localized verification and running-process messages, show their own text.
            DetailText.Text = ex is HttpRequestException ? T("Der Update-Server ist gerade nicht erreichbar. Prüfe deine Verbindung und versuche es erneut.", "The update server is unavailable. Check your connection and try again.") : ex.Message;
            PlayButton.IsEnabled = false;
        }
        finally { _busy = false; SetBusy(false); }
    }
    /// <summary>
    /// Checks the manifest as a whole and then each entry, throwing InvalidDataException on the
    /// first violation. It returns the valid entries minus protected user-data paths.
    /// </summary>
    private IReadOnlyList<PatchFile> ValidateManifest(PatchManifest manifest)
    {
        // Requires at least one file, a Version that System.Version parses (such as 1.4 or 1.4.2),
        // and a LaunchProtocol of 0 or 1.
        if (manifest?.Files is not { Count: > 0 } files || !Version.TryParse(manifest.Version, out _) || manifest.LaunchProtocol is not (0 or 1))
            throw new InvalidDataException("Invalid patch manifest.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var publishable = new List<PatchFile>();
        foreach (var file in files)
        {
            // Rejects null entries, unsafe paths, duplicate paths compared ignoring case (A.dat
            // and a.dat clash), bad SHA-256 strings and negative sizes. It also rejects any
            // segment that ends in a dot or space, holds an invalid file-name character, starts
            // with Ralraren-Patcher, is the lock file, or is a reserved device name such as CON,
            // nul.txt or COM1.
            if (file == null || !IsSafeRelativePath(file.Path) || !PatcherSelfUpdate.IsSha256(file.Sha256) ||
                file.Size < 0 || !seen.Add(file.Path) || file.Path.Split('/').Any(piece =>
                    piece.EndsWith('.') || piece.EndsWith(' ') || piece.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    piece.StartsWith("Ralraren-Patcher", StringComparison.OrdinalIgnoreCase) ||
                    piece.Equals(".evrolor-launcher.lock", StringComparison.OrdinalIgnoreCase) ||
                    System.Text.RegularExpressions.Regex.IsMatch(piece, "^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])([.]|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
                throw new InvalidDataException("Invalid/duplicate/protected manifest entry.");
            // Protected entries are validated but dropped, so they are neither downloaded nor
            // verified.
            if (!IsProtectedUserDataPath(file.Path)) publishable.Add(file);
        }
        // Ralraren.exe must be present and non-empty. Under launch protocol 0 its digest must also
        // equal this fixed value.
        if (!publishable.Any(file => file.Path.Equals("Ralraren.exe", StringComparison.OrdinalIgnoreCase) && file.Size > 0 &&
            (manifest.LaunchProtocol == 1 || file.Sha256.Equals("0eda8af318fda98b705d6d0e8b4748a000349f33f63297056992a9768c721d85", StringComparison.OrdinalIgnoreCase))))
            throw new InvalidDataException("Ralraren.exe is missing or incompatible with the launch protocol.");
        return publishable;
    }
    /// <summary>
    /// Builds the local path one segment at a time from ClientRoot and throws if any existing
    /// segment has the reparse-point attribute. Segments that do not exist yet are not checked, so
    /// a new folder chain passes.
    /// </summary>
    private string SafeTarget(string path)
    {
        var current = ClientRoot;
        foreach (var piece in path.Split('/'))
        {
            current = Path.Combine(current, piece);
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Unsafe linked update destination.");
        }
        return current;
    }
    /// <summary>
    /// Returns true for config/ralraren.cfg or for any path with a UserData segment, such as
    /// Save/UserData/slot1.dat. Backslashes and leading slashes are normalized first, and matching
    /// ignores case.
    /// </summary>
    private static bool IsProtectedUserDataPath(string path)
    {
        var normalized = path.Replace('\\', '/').TrimStart('/');
        const string runtimeConfig = "config/ralraren.cfg";
        if (normalized.Equals(runtimeConfig, StringComparison.OrdinalIgnoreCase)) return true;
        return normalized.Split('/').Any(part => part.Equals("UserData", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// For example, 1572864 prints 1.5 MB/s, 2048 prints 2 KB/s, and zero or a negative value
    /// prints 0 B/s.
    /// </summary>
    private static string FormatSpeed(double bytesPerSecond)
    {
        if (bytesPerSecond >= 1024 * 1024) return $"{bytesPerSecond / (1024 * 1024):0.0} MB/s";
        if (bytesPerSecond >= 1024) return $"{bytesPerSecond / 1024:0} KB/s";
        return $"{Math.Max(0, bytesPerSecond):0} B/s";
    }
    /// <summary>
    /// Accepts only unrooted forward-slash paths with no colon and no empty, "." or ".." segment.
    /// For example, a//b, ../x and C:x all fail.
    /// </summary>
    private static bool IsSafeRelativePath(string path) => !string.IsNullOrWhiteSpace(path) && !Path.IsPathRooted(path) && !path.Contains('\\') && !path.Contains(':') && path.Split('/').All(part => part.Length > 0 && part != "." && part != "..");
    /// <summary>
    /// Reads the whole file and compares the uppercase hex from ToHexString with the expected
    /// digest, ignoring case.
    /// </summary>
    private static async Task<bool> HasHashAsync(string path, string expected)
    {
        await using var stream = File.OpenRead(path);
        var digest = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(digest).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Play needs both an idle state and a completed verification. The language buttons are locked
    /// during a run because status strings are fixed in one language when they are set.
    /// </summary>
    private void SetBusy(bool busy)
    {
        PlayButton.IsEnabled = !busy && _updatesReady;
        UpdateButton.IsEnabled = !busy;
        GermanButton.IsEnabled = !busy; EnglishButton.IsEnabled = !busy;
    }
    private void SetStatus(string message) => StatusText.Text = message;
    /// <summary>
    /// Returns the German text unless English is selected.
    /// </summary>
    private string T(string de, string en) => _english ? en : de;
    /// <summary>
    /// Rewrites every static label in the current language and re-renders the changelog preview. A
    /// shown status is replaced only when updates are ready, or when idle with an empty status, so
    /// a failure message stays in the language it was written in.
    /// </summary>
    private void ApplyLanguage()
    {
        HeadlineText.Inlines.Clear();
        HeadlineText.Inlines.Add(new Run(T("Dein nächstes", "Your next")));
        HeadlineText.Inlines.Add(new LineBreak());
        HeadlineText.Inlines.Add(new Run(T("Abenteuer", "adventure")) { Foreground = new SolidColorBrush(Color.FromRgb(240, 211, 138)), FontStyle = FontStyles.Italic });
        HeadlineText.Inlines.Add(new LineBreak());
        HeadlineText.Inlines.Add(new Run(T("beginnt hier.", "begins here.")));
        EyebrowText.Text = T("D E I N E   W E L T   W A R T E T", "Y O U R   W O R L D   A W A I T S");
        DescriptionText.Text = T("Kehre zurück nach Ralraren und schreibe deine eigene Legende.", "Return to Ralraren and write your own legend.");
        UpdatesHeading.Text = T("LETZTE UPDATES", "LATEST UPDATES"); UpdatesSubtitle.Text = T("Änderungen im Überblick", "Changes at a glance");
        HistoryButton.Content = T("Alle Änderungen  →", "All changes  →"); NewsButton.Content = T("Neuigkeiten", "What's new");
        UpdateButton.Content = T("Dateien prüfen ↻", "Check files ↻"); PlayButton.Content = T("SPIEL STARTEN  ›", "PLAY GAME  ›");
        RenderChanges();
        if (_updatesReady) SetStatus(T("Dein Client ist aktuell.", "Your client is up to date."));
        else if (!_busy && StatusText.Text.Length == 0) SetStatus(T("Bereit.", "Ready."));
    }
    private void GermanButton_Click(object sender, RoutedEventArgs e) { _english = false; ApplyLanguage(); }
    private void EnglishButton_Click(object sender, RoutedEventArgs e) { _english = true; ApplyLanguage(); }
    /// <summary>
    /// async void matches the event handler signature. CheckAndUpdateAsync catches its own errors,
    /// so none escape here.
    /// </summary>
    private async void UpdateButton_Click(object sender, RoutedEventArgs e) => await CheckAndUpdateAsync(automatic: false);
    /// <summary>
    /// Starts a second full check with launch set, so the client is started only right after a
    /// fresh verification.
    /// </summary>
    private async void PlayButton_Click(object sender, RoutedEventArgs e) { if (_busy || !_updatesReady) return; await CheckAndUpdateAsync(automatic: false, launch: true); }
    private void PortalButton_Click(object sender, RoutedEventArgs e) => OpenUrl(PortalUrl);
    private void DiscordButton_Click(object sender, RoutedEventArgs e) => OpenUrl(DiscordUrl);
    private void ConfigButton_Click(object sender, RoutedEventArgs e)
    {
        // config.exe is opened through the shell from ClientRoot. A start failure is shown in a
        // message box instead of ending the app.
        try { Process.Start(new ProcessStartInfo(Path.Combine(ClientRoot, "config.exe")) { WorkingDirectory = ClientRoot, UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, T("Spieleinstellungen", "Game settings")); }
    }
    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing is refused while a run is active, so a download is not cut off halfway.
        if (_busy) { MessageBox.Show(this, T("Bitte warte, bis die Dateiprüfung abgeschlossen ist.", "Please wait until the file check is complete."), "Ralraren"); return; }
        Close();
    }
    /// <summary>
    /// Lets the borderless window be dragged by its title bar.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove(); }
    /// <summary>
    /// Shows the changelog embedded as a resource at once and falls back to an empty list on any
    /// error. It then starts a background fetch of the remote copy, which replaces the list on
    /// success.
    /// </summary>
    private void LoadChanges()
    {
        try
        {
            using var stream = Application.GetResourceStream(new Uri("pack://application:,,,/changelog.json"))!.Stream;
            _changes = JsonSerializer.Deserialize<List<ChangeEntry>>(stream) ?? new();
        }
        catch { _changes = new(); }
        RenderChanges();
        _ = LoadRemoteChangesAsync();
    }
    /// <summary>
    /// Has a five-second limit. Any failure, including a JSON null body, keeps the current list.
    /// </summary>
    private async Task LoadRemoteChangesAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var json = await Http.GetStringAsync("https://updates.example/patcher/changelog.json", timeout.Token);
            if (JsonSerializer.Deserialize<List<ChangeEntry>>(json) is { } changes)
            {
                _changes = changes;
                RenderChanges();
            }
        }
        catch { }
    }
    /// <summary>
    /// Fills the two preview cards from the first two entries, with at most two bullets each in the
    /// current language. With no entries, the first card shows a placeholder title and the second
    /// stays empty.
    /// </summary>
    private void RenderChanges()
    {
        var latest = _changes.Take(2).ToList();
        ChangeTitle1.Text = latest.Count > 0 ? latest[0].Title : T("Noch keine Einträge", "No entries yet");
        ChangeBody1.Text = latest.Count > 0 ? string.Join("\n", (_english ? latest[0].English : latest[0].German).Take(2).Select(x => "• " + x)) : "";
        ChangeTitle2.Text = latest.Count > 1 ? latest[1].Title : "";
        ChangeBody2.Text = latest.Count > 1 ? string.Join("\n", (_english ? latest[1].English : latest[1].German).Take(2).Select(x => "• " + x)) : "";
    }
    /// <summary>
    /// Builds the full changelog in a modal window owned by this one. Each entry's title is
    /// followed by all of its bullets in the current language.
    /// </summary>
    private void HistoryButton_Click(object sender, RoutedEventArgs e)
    {
        var panel = new StackPanel { Margin = new Thickness(30) };
        foreach (var entry in _changes)
        {
            panel.Children.Add(new TextBlock { Text = entry.Title, FontSize = 22, Foreground = new SolidColorBrush(Color.FromRgb(240, 211, 138)), Margin = new Thickness(0, 20, 0, 10) });
            foreach (var item in _english ? entry.English : entry.German)
                panel.Children.Add(new TextBlock { Text = "• " + item, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        }
        var window = new Window { Owner = this, Title = T("Alle Änderungen", "All changes"), Width = 670, Height = 490, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = new SolidColorBrush(Color.FromRgb(15, 14, 14)), Foreground = Brushes.AntiqueWhite, Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        window.ShowDialog();
    }
    private async Task RefreshServerStatusAsync()
    {
        // Both ports are probed in parallel, so one refresh takes at most about four seconds.
        // Results map in order to CH1 and CH2.
        var results = await Task.WhenAll(IsTcpOnlineAsync(30003), IsTcpOnlineAsync(30013));
        ServerStatusText.Inlines.Clear();
        for (var i = 0; i < results.Length; i++)
        {
            if (i > 0) ServerStatusText.Inlines.Add(new Run(" · "));
            ServerStatusText.Inlines.Add(new Run($"CH{i + 1} "));
            ServerStatusText.Inlines.Add(new Run(results[i] ? "Online" : "Offline") { Foreground = new SolidColorBrush(results[i] ? Color.FromRgb(83, 201, 60) : Color.FromRgb(239, 83, 80)), FontWeight = FontWeights.SemiBold });
        }
    }
    /// <summary>
    /// Online means the TCP connect completed within four seconds. Refusal, timeout and every other
    /// exception count as offline.
    /// </summary>
    private static async Task<bool> IsTcpOnlineAsync(int port)
    {
        try
        {
            using var client = new TcpClient();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            await client.ConnectAsync("203.0.113.10", port, timeout.Token);
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// UseShellExecute hands the URL to the system's default handler.
    /// </summary>
    private static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
