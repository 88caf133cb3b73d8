using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace Legacy.Update;

public sealed partial class PackageUpdaterTests
{
    [Fact]
    public async Task PublisherSignsADeltaManifestThatTheLauncherReads()
    {
        var before = Path.Combine(root, "base.grf");
        var current = Path.Combine(root, "current.grf");
        var patch = Path.Combine(root, "patch.grf");
        var payload = Path.Combine(root, "payload.json");
        var privateKey = Path.Combine(root, "private.pem");
        var manifest = Path.Combine(root, "manifest.json");
        UpdateHost.WriteGrf(before, (@"data\a.txt", "antigo"));
        UpdateHost.WriteGrf(current, (@"data\a.txt", "novo"));
        File.WriteAllText(privateKey, key.ExportECPrivateKeyPem());
        var output = new StringWriter();
        Console.SetOut(output);

        Assert.Equal(0, await Program.Main(["delta", before, current, patch]));
        Assert.Equal(0, await Program.Main(["digest", patch]));
        var text = $$$"""{"patch": {"version": "2026.12", "url": "https://update.test/patch.grf", {{{output.ToString().Trim()}}}, "overlay": true}}""";
        File.WriteAllText(payload, text);
        Assert.Equal(0, await Program.Main(["sign", payload, privateKey, manifest]));
        host.Files["/manifest.json"] = File.ReadAllBytes(manifest);
        var release = await updater.ReadReleaseAsync(new Uri("https://update.test/manifest.json"),
            key.ExportSubjectPublicKeyInfoPem(), default);
        Assert.True(release.Overlay);
        Assert.Equal(new FileInfo(patch).Length, release.Size);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(patch))), release.Sha256);

        File.Delete(manifest);
        File.WriteAllText(payload, text.Replace("https://", "http://"));
        Assert.Equal(1, await Program.Main(["sign", payload, privateKey, manifest]));
        Assert.False(File.Exists(manifest));
    }
}
