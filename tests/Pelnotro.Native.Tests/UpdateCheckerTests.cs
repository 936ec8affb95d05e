/*
 * Runs UpdateChecker against a feed that make_feed.py writes for version 1.1.0 and serves on
 * loopback. One test expects no update for the same version and the 1.1.0 update for 1.0.0, and
 * that the download lands at target/FileName with the advertised size. The other test alters the
 * served installer without changing its length, then expects DownloadAsync to throw and leave the
 * target empty.
 */
using Pelnotro.Native;
using Xunit;

namespace Pelnotro.Native.Tests;

public class UpdateCheckerTests
{
    /// <summary>Writes a feed for version 1.1.0 into a new folder and serves it on loopback.</summary>
    static StandIn Feed(string folder) =>
        new("update-feed/make_feed.py", folder, "--version", "1.1.0", "--serve", "0");

    [Fact]
    public async Task FindsTheNewerVersionDownloadsAndVerifiesIt()
    {
        using var feed = Feed(Directory.CreateTempSubdirectory().FullName);
        using var http = new HttpClient();

        // "v1.1.0" matches the feed version once the leading "v" is ignored, so no update is
        // returned.
        Assert.Null(await UpdateChecker.CheckAsync(http, feed.Url, "v1.1.0", CancellationToken.None));
        var update = await UpdateChecker.CheckAsync(http, feed.Url, "1.0.0", CancellationToken.None);

        Assert.NotNull(update);
        Assert.Equal("1.1.0", update.Version);
        var target = Directory.CreateTempSubdirectory().FullName;
        var path = await UpdateChecker.DownloadAsync(http, update, target, null, CancellationToken.None);
        Assert.Equal(Path.Combine(target, update.FileName), path);
        Assert.Equal(update.Size, new FileInfo(path).Length);
    }

    [Fact]
    public async Task RefusesAFileWhoseSha256DoesNotMatch()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var feed = Feed(folder);
        using var http = new HttpClient();
        var update = (await UpdateChecker.CheckAsync(http, feed.Url, "1.0.0", CancellationToken.None))!;
        // Same size, other bytes: only the checksum can tell.
        var installer = Path.Combine(folder, update.FileName);
        // XOR with 1 changes every byte but keeps the length, so a size check alone would pass.
        File.WriteAllBytes(installer, File.ReadAllBytes(installer).Select(b => (byte)(b ^ 1)).ToArray());
        var target = Directory.CreateTempSubdirectory().FullName;

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdateChecker.DownloadAsync(http, update, target, null, CancellationToken.None));

        // A failed checksum must not leave a partial or bad file in the target folder.
        Assert.Empty(Directory.GetFiles(target));
    }
}
