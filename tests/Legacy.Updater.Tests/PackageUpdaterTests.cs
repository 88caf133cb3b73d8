using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace Legacy.Update;

public sealed partial class PackageUpdaterTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("legacy-").FullName;
    readonly string client;
    readonly string grf;
    readonly UpdateHost host = new();
    readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly PackageUpdater updater;

    public PackageUpdaterTests()
    {
        client = Directory.CreateDirectory(Path.Combine(root, "Client-2026")).FullName;
        grf = Path.Combine(client, Release.PackageName);
        updater = new(new HttpClient(host));
    }

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(root, true);
    }

    Release Package(string path, byte[] data, bool overlay = false)
    {
        host.Files[path] = data;
        return new("2026.12", "https://update.test" + path, data.Length,
            Convert.ToHexString(SHA256.HashData(data)), overlay);
    }

    Task<Release> Read(object payload, ECDsa? signer = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Release.Json);
        host.Files["/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(
            new SignedRelease(bytes, (signer ?? key).SignData(bytes, HashAlgorithmName.SHA256)), Release.Json);
        return updater.ReadReleaseAsync(new Uri("https://update.test/manifest.json"),
            key.ExportSubjectPublicKeyInfoPem(), default);
    }

    async Task Update(object payload)
    {
        var release = await Read(payload);
        if (!await updater.MatchesAsync(grf, release, default))
            await updater.InstallAsync(client, release, () => { }, new Progress<double>(), default);
        Assert.True(await updater.MatchesAsync(grf, release, default));
    }

    [Fact]
    public async Task FullReleaseInstallsClientFilesAndRepairsLegacyGrf()
    {
        var data = RandomNumberGenerator.GetBytes(5000);
        var info = Package("/System/LegacyInfo.lua", "-- Legacy"u8.ToArray());
        var release = Package("/Legacy.grf", data) with
        {
            Files = [new ClientFile("System/LegacyInfo.lua", info.Url, info.Size, info.Sha256)]
        };
        await Update(release);
        Assert.Equal("-- Legacy", File.ReadAllText(Path.Combine(client, "System", "LegacyInfo.lua")));

        File.WriteAllBytes(grf, new byte[5000]);
        Assert.False(await updater.MatchesAsync(grf, release, default));
        await Update(release);
        Assert.Equal(data, File.ReadAllBytes(grf));
    }

    [Fact]
    public async Task DownloadResumesPartAndDeletesItOnHashMismatch()
    {
        var data = RandomNumberGenerator.GetBytes(300_000);
        var release = Package("/Legacy.grf", data);
        var part = grf + "." + release.Sha256 + ".part";
        File.WriteAllBytes(part, data[..1000]);
        await Update(release);
        Assert.Equal(1000, host.LastRange!.Ranges.Single().From);
        Assert.Equal(data, File.ReadAllBytes(grf));

        File.Delete(grf);
        File.WriteAllBytes(part, new byte[1000]);
        await Assert.ThrowsAsync<InvalidDataException>(() => Update(release));
        Assert.False(File.Exists(part));

        File.WriteAllBytes(part, new byte[1000]);
        host.IgnoreRange = true;
        await Update(release);
        Assert.Equal(data, File.ReadAllBytes(grf));
    }

    [Fact]
    public async Task OverlayPatchMergesIntoLegacyGrfAndBacksUpLooseFiles()
    {
        var before = Path.Combine(root, "base.grf");
        var current = Path.Combine(root, "current.grf");
        var patch = Path.Combine(root, "patch.grf");
        UpdateHost.WriteGrf(before, (@"data\a.txt", "antigo"), (@"data\b.txt", "igual"));
        UpdateHost.WriteGrf(current, (@"data\a.txt", "novo"), (@"data\b.txt", "igual"), (@"data\c.txt", "extra"));
        GrfOverlay.CreateDelta(before, current, patch);
        File.Copy(before, grf);
        var loose = Path.Combine(client, "data", "c.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(loose)!);
        File.WriteAllText(loose, "avulso");

        await Update(new { patch = Package("/patch.grf", File.ReadAllBytes(patch), overlay: true) });

        Assert.False(File.Exists(loose));
        Assert.Equal("avulso", File.ReadAllText(Directory.GetFiles(
            Path.Combine(client, "patch-backups"), "c.txt", SearchOption.AllDirectories).Single()));
        Assert.True(File.Exists(grf + ".release"));
        var change = Assert.Throws<InvalidDataException>(() =>
            GrfOverlay.CreateDelta(grf, current, Path.Combine(root, "none.grf")));
        Assert.Equal("Nenhuma entrada nova ou alterada.", change.Message);
    }

    [Fact]
    public async Task RefusesManifestsAndPathsTheLauncherMustNotTrust()
    {
        var info = Package("/System/LegacyInfo.lua", "-- Legacy"u8.ToArray());
        var release = Package("/Legacy.grf", [1, 2, 3]);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(release, other));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(release with { Url = "http://update.test/Legacy.grf" }));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(new { patch = release }));
        foreach (var path in new[] { "Data/LegacyInfo.lua", "System/../Legacy.exe" })
            await Assert.ThrowsAsync<InvalidDataException>(() => Read(release with
            {
                Files = [new ClientFile(path, info.Url, info.Size, info.Sha256)]
            }));

        var outside = Directory.CreateDirectory(Path.Combine(root, "outside")).FullName;
        Directory.CreateSymbolicLink(Path.Combine(client, "System"), outside);
        await Assert.ThrowsAsync<IOException>(() => Update(release with
        {
            Files = [new ClientFile("System/LegacyInfo.lua", info.Url, info.Size, info.Sha256)]
        }));
        Assert.Empty(Directory.GetFiles(outside));
    }
}
