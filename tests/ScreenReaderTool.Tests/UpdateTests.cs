using Xunit;

namespace ScreenReaderTool.Tests;

public sealed class UpdateTests
{
    private static readonly Uri Manifest = new("http://updates.test/api/public/v1/client/release");
    private static readonly Version Running = new(1, 6, 0, 0);

    [Theory]
    [InlineData("1.7.0", "1.0.0", true)]
    [InlineData("1.6.0.0", "", false)]
    [InlineData("2.0.0", "1.6.1", false)]
    [InlineData("2.0.0", "1.6.0.0", true)]
    public async Task OnlyANewerReleaseWhoseMinimumTheRunningVersionMeetsIsOffered(string version, string minimum, bool offered)
    {
        using var http = new HttpClient(new FakeUpdateServer(version, minimum));
        var release = await UpdateClient.CheckAsync(http, Manifest, Running, CancellationToken.None);
        Assert.Equal(offered, release is not null);
        if (offered) Assert.Equal(version, release!.VersionText);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("hash")]
    public async Task DownloadIsKeptOnlyWhenSizeAndHashMatch(string? tamper)
    {
        // A unique folder per run, deleted in finally even when an assertion fails.
        var directory = Path.Combine(Path.GetTempPath(), "norriria-update-" + Guid.NewGuid());
        try
        {
            using var http = new HttpClient(new FakeUpdateServer("1.7.0", "1.0.0", tamper));
            var release = (await UpdateClient.CheckAsync(http, Manifest, Running, CancellationToken.None))!;
            var package = await UpdateClient.DownloadAsync(http, release, directory, CancellationToken.None);
            // When tampered, the download must come back null and leave no file in the folder.
            if (tamper is null)
                Assert.True(package is not null && UpdateClient.VerifyInstaller(release, package));
            else
                Assert.True(package is null && Directory.GetFiles(directory).Length == 0);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void DeferralIsReadBackByANewReminder()
    {
        var path = Path.Combine(Path.GetTempPath(), "norriria-reminder-" + Guid.NewGuid(), "reminder.txt");
        try
        {
            // With no file yet, the deferral reads as default.
            Assert.Equal(default, new UpdateReminder(path).DeferredUntil);
            var until = DateTimeOffset.UtcNow.AddHours(24);
            // A fresh instance for each step proves that the value goes through the file and not
            // through memory.
            new UpdateReminder(path).DeferredUntil = until;
            Assert.Equal(until, new UpdateReminder(path).DeferredUntil);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }

    [Fact]
    public void HelperModeReadsWhatHelperStartPasses()
    {
        var release = new UpdateRelease { VersionText = "1.7.0", Size = 32, Sha256 = new string('a', 64), FileName = "update.msi" };
        var start = UpdateInstallLauncher.HelperStart("helper.exe", @"C:\Program Files\NorriRia\NorriRia.exe", @"C:\data\update.msi", release, 42, 123);
        // ArgumentList passes each path as one argument, so the spaces in Program Files need no
        // quoting.
        Assert.False(start.UseShellExecute);
        Assert.Equal("--apply-update", start.ArgumentList[0]);
        var read = UpdateInstallLauncher.ReadHelperArguments(start.ArgumentList)!.Value;
        Assert.Equal((42, 123, @"C:\Program Files\NorriRia\NorriRia.exe", @"C:\data\update.msi"), (read.ProcessId, read.WaitSeconds, read.ClientPath, read.PackagePath));
        Assert.Equal(("1.7.0", 32L, release.Sha256), (read.Release.VersionText, read.Release.Size, read.Release.Sha256));

        string[] args = [.. start.ArgumentList];
        // Exit code 2 for malformed input: a missing last argument, a non-numeric process id, or
        // the wrong switch.
        Assert.Equal(2, UpdateInstallLauncher.ApplyUpdate(args[..^1]));
        Assert.Equal(2, UpdateInstallLauncher.ApplyUpdate([.. args[..1], "x42", .. args[2..]]));
        Assert.Equal(2, UpdateInstallLauncher.ApplyUpdate(["--update", .. args[1..]]));
    }
}
