/*
 * Checks that self-update verification accepts a file only when both its size and SHA-256 digest
 * match, with the hex digest in either case. Checks that completion rejects a non-candidate
 * executable, and that the launch gate succeeds on a ticket echo but throws IOException when the
 * client exits unconnected.
 */
using System.Security.Cryptography;
using Ralraren.Patcher;
using Xunit;

namespace Ralraren.Patcher.Tests;

public class PatcherSelfUpdateTests
{
    [Fact]
    public async Task IsVerifiedAsync_AcceptsOnlyTheReleasedSizeAndDigest()
    {
        var file = Path.GetTempFileName();
        try
        {
            await File.WriteAllTextAsync(file, "launcher build");
            var digest = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(file)));
            var size = new FileInfo(file).Length;
            Assert.True(await PatcherSelfUpdate.IsVerifiedAsync(file, new("1.0.0", size, digest.ToLowerInvariant())));
            Assert.False(await PatcherSelfUpdate.IsVerifiedAsync(file, new("1.0.0", size + 1, digest)));
            // One changed character keeps the size equal, so only the digest comparison can reject
            // this file.
            await File.WriteAllTextAsync(file, "launcher buile");
            Assert.False(await PatcherSelfUpdate.IsVerifiedAsync(file, new("1.0.0", size, digest)));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task CompleteAsync_RefusesToRunFromAFileNotNamedAsACandidate()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => PatcherSelfUpdate.CompleteAsync(Environment.ProcessId));
    }
}

public class LaunchGateTests
{
    [Fact]
    public async Task StartAsync_ReturnsAfterTheClientEchoesTheTicket()
    {
        // Expects the echo stub client copied beside the test binaries under the game's executable
        // name.
        var exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Ralraren.exe" : "Ralraren");
        await LaunchGate.StartAsync(exe, AppContext.BaseDirectory);
    }

    [Fact]
    public async Task StartAsync_ThrowsWhenTheClientExitsWithoutConnecting()
    {
        // dotnet refuses the unknown --launcher-pipe option and exits at once.
        await Assert.ThrowsAsync<IOException>(() => LaunchGate.StartAsync("dotnet", AppContext.BaseDirectory));
    }
}
