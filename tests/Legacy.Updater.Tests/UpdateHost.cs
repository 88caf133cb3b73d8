using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Legacy.Update;

sealed class UpdateHost : HttpMessageHandler
{
    public readonly Dictionary<string, byte[]> Files = new();
    public RangeHeaderValue? LastRange;
    public bool IgnoreRange;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        if (request.RequestUri!.Scheme != "https" || !Files.TryGetValue(request.RequestUri.AbsolutePath, out var data))
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        LastRange = request.Headers.Range;
        var from = IgnoreRange ? null : LastRange?.Ranges.Single().From;
        var response = new HttpResponseMessage(from is null ? HttpStatusCode.OK : HttpStatusCode.PartialContent)
        {
            Content = new ByteArrayContent(data, (int)(from ?? 0), data.Length - (int)(from ?? 0))
        };
        if (from is not null)
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from.Value, data.Length - 1, data.Length);
        return Task.FromResult(response);
    }

    public static void WriteGrf(string path, params (string Name, string Text)[] entries)
    {
        using var file = File.Create(path);
        using var writer = new BinaryWriter(file, Encoding.Latin1);
        using var index = new MemoryStream();
        using var entry = new BinaryWriter(index, Encoding.Latin1);
        writer.Write(new byte[46]);
        foreach (var (name, text) in entries)
        {
            var data = Zlib(Encoding.UTF8.GetBytes(text));
            entry.Write(Encoding.Latin1.GetBytes(name + "\0"));
            entry.Write(data.Length);
            entry.Write(data.Length);
            entry.Write(Encoding.UTF8.GetByteCount(text));
            entry.Write((byte)1);
            entry.Write((uint)(file.Position - 46));
            writer.Write(data);
        }
        var indexOffset = (uint)(file.Position - 46);
        var packed = Zlib(index.ToArray());
        writer.Write(packed.Length);
        writer.Write((int)index.Length);
        writer.Write(packed);
        file.Position = 0;
        writer.Write("Master of Magic\0"u8);
        file.Position = 30;
        writer.Write(indexOffset);
        writer.Write(0);
        writer.Write(entries.Length + 7);
        writer.Write(0x200);
    }

    static byte[] Zlib(byte[] data)
    {
        using var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal))
            zlib.Write(data);
        return packed.ToArray();
    }
}
