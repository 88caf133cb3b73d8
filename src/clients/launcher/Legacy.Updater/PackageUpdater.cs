/*
 * Downloads, verifies and installs a signed release of the game package and its loose client
 * files. ReadReleaseAsync fetches a size-capped manifest, and Release.Verify checks its ECDSA
 * signature before parsing it. InstallAsync holds an exclusive lock file while it resumes a
 * partial download into a ".part" file and checks its SHA-256. It then either swaps in the full
 * package or merges an incremental patch and writes a receipt. MatchesAsync uses the same hash or
 * receipt checks to tell whether anything needs installing. ClientPath keeps each extra file
 * inside the client's System folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Legacy.Update;

sealed class PackageUpdater(HttpClient http)
{
    public async Task<Release> ReadReleaseAsync(Uri url,
        string publicKey, CancellationToken cancellation)
    {
        // The linked source adds a 30-second ceiling on top of the caller's token, so whichever
        // fires first cancels the request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            using var response = await http.GetAsync(url,
                HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            // The buffer is one byte larger than the 32 KiB limit, so a completely filled buffer
            // means the manifest had more than 32 KiB.
            var buffer = new byte[32 * 1024 + 1];
            var count = await stream.ReadAtLeastAsync(buffer, buffer.Length,
                throwOnEndOfStream: false, timeout.Token);
            if (count == buffer.Length)
                throw new InvalidDataException("O manifesto excede o tamanho esperado.");
            // Only the bytes actually read are passed on. For example, a 900-byte manifest gives
            // buffer[..900].
            return Release.Verify(buffer[..count], publicKey);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // Reached only when the 30-second timer fired and the caller did not cancel, so a
            // timeout becomes an IOException and the caller's own cancellation still propagates
            // unchanged.
            throw new IOException("O servidor demorou para informar a versão. Tente novamente.");
        }
    }

    public async Task<bool> MatchesAsync(string path, Release release,
        CancellationToken cancellation, IProgress<double>? progress = null)
    {
        bool matched;
        // An overlay cannot be hashed against the final package. A match requires the receipt text
        // to equal what AppliedRelease computes now, so any later change to the package's length
        // or write time breaks it.
        if (release.Overlay)
        {
            // Um patch incremental não tem hash do arquivo final. O recibo vincula o
            // manifesto ao estado da base alterada e evita repatch acidental.
            matched = File.Exists(path) && File.Exists(path + ".release") &&
                File.ReadAllText(path + ".release") == AppliedRelease(path, release);
        }
        else
        {
            matched = await MatchesPackageAsync(path, release, cancellation, progress);
        }

        if (!matched)
            return false;

        var directory = Path.GetDirectoryName(path)!;
        // The package matching is not enough. Every listed client file must also exist with the
        // published size and hash, and the first mismatch reports false.
        foreach (var file in release.Files ?? [])
        {
            if (!await MatchesPackageAsync(ClientPath(directory, file.Path),
                file.Download, cancellation))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the absolute destination for a manifest path, throwing unless it resolves under
    /// "&lt;directory&gt;/System/". For example, "System/../x.dll" normalizes to
    /// "&lt;directory&gt;/x.dll" and is rejected.
    /// </summary>
    static string ClientPath(string directory, string relative)
    {
        var root = Path.GetFullPath(directory);
        // The trailing separator keeps "C:\game2" from passing a prefix test meant for "C:\game".
        if (!Path.EndsInDirectorySeparator(root))
            root += Path.DirectorySeparatorChar;
        var destination = Path.GetFullPath(Path.Combine(root,
            relative.Replace('/', Path.DirectorySeparatorChar)));
        var system = Path.Combine(root, "System") + Path.DirectorySeparatorChar;
        if (!destination.StartsWith(system, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Arquivo de atualização fora da pasta System.");

        // Links no caminho do arquivo também podem redirecionar a
        // escrita para fora. Os caminhos são relativos ao diretório do cliente.
        for (var current = destination; current.Length >= root.Length;
            current = Path.GetDirectoryName(current)!)
        {
            // Walking up from the destination, each existing component down to the System folder
            // is tested for a reparse point. Missing components are skipped because
            // Directory.CreateDirectory will create them.
            if (!Path.Exists(current)) continue; // novas pastas são permitidas
            var attributes = File.GetAttributes(current);
            if (attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("A pasta System contém um link. Use uma pasta local antes de atualizar.");
        }
        return destination;
    }

    /// <summary>
    /// Brings each client file up to date one at a time. Files that already hash correctly are
    /// skipped, so a rerun after a failure only downloads what is still missing.
    /// </summary>
    async Task InstallClientFiles(string directory, Release release,
        Action ensureGameClosed, IProgress<double> progress, CancellationToken cancellation)
    {
        foreach (var file in release.Files ?? [])
        {
            var destination = ClientPath(directory, file.Path);
            var download = file.Download;
            if (await MatchesPackageAsync(destination, download, cancellation))
                continue;

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The hash is part of the partial name, so bytes from an older version of the same
            // file are never resumed against a new hash.
            var partial = ClientPath(directory, file.Path + "." + file.Sha256 + ".part");
            var offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            // A partial file longer than the expected size cannot be a prefix of the right file,
            // so it is discarded and the download restarts from zero.
            if (offset > file.Size)
            {
                File.Delete(partial);
                offset = 0;
            }
            if (offset < file.Size)
                await DownloadAsync(download, partial, offset, progress, cancellation);
            if (!await MatchesPackageAsync(partial, download, cancellation))
            {
                File.Delete(partial);
                throw new InvalidDataException(
                    "O arquivo do cliente não confere com o SHA-256 publicado.");
            }

            cancellation.ThrowIfCancellationRequested();
            // The game must be closed just before the swap. Files still being downloaded or
            // verified do not require it.
            ensureGameClosed();
            var rollback = ClientPath(directory, file.Path + ".bak");
            // File.Replace keeps the previous file as ".bak". A first install has nothing to
            // replace, so it uses a plain move.
            if (File.Exists(destination))
                File.Replace(partial, destination, rollback);
            else
                File.Move(partial, destination);
        }
    }

    static string AppliedRelease(string path, Release release)
    {
        var file = new FileInfo(path);
        // The leading "2:" versions the receipt format. For example, hash AB…, length 1048576 and
        // ticks 638000000000000000 give "2:AB…:1048576:638000000000000000".
        return FormattableString.Invariant($"2:{release.Sha256}:{file.Length}:{file.LastWriteTimeUtc.Ticks}");
    }

    static async Task<bool> MatchesPackageAsync(string path, Release release,
        CancellationToken cancellation, IProgress<double>? progress = null)
    {
        if (!File.Exists(path)) return false;
        var buffer = new byte[128 * 1024];
        await using var stream = new FileStream(path, FileMode.Open,
            FileAccess.Read, FileShare.Read, buffer.Length,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The cheap length comparison comes first, so a file of the wrong size is rejected without
        // reading it.
        if (stream.Length != release.Size) return false;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long completed = 0;
        var lastPercent = -1;
        int count;
        while ((count = await stream.ReadAsync(buffer, cancellation).ConfigureAwait(false)) != 0)
        {
            hash.AppendData(buffer, 0, count);
            completed += count;
            // Progress is capped at 99 so that 100 is reported only by InstallAsync after
            // installing. For example, 150 of 200 bytes gives 75.
            var percent = Math.Min(99, (int)(completed * 100.0 / release.Size));
            if (percent != lastPercent)
            {
                lastPercent = percent;
                progress?.Report(percent);
            }
        }
        // The hex comparison ignores case, because Convert.ToHexString emits uppercase while the
        // manifest hash may be lowercase.
        return Convert.ToHexString(hash.GetHashAndReset())
            .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    public async Task InstallAsync(string directory, Release release,
        Action ensureGameClosed, IProgress<double> progress,
        CancellationToken cancellation)
    {
        var target = Path.Combine(directory, Release.PackageName);
        // The partial name is uppercased, so manifests that differ only in hash case resume the
        // same file.
        var partial = target + "." + release.Sha256.ToUpperInvariant() + ".part";

        // Um download antigo não pode sobrescrever um pacote já conferido.
        // O lock dura até o fim da instalação e impede duas atualizações concorrentes.
        await using var updateLock = new FileStream(target + ".lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        // The match check runs only after the lock is held, so a concurrent installer cannot
        // change the target between the check and the install.
        if (await MatchesAsync(target, release, cancellation))
        {
            progress.Report(100);
            return;
        }

        // Não descarta download já confirmado. Se o hash do .part for válido,
        // a instalação é imediata; caso contrário, retoma a partir do tamanho.
        var offset = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        // Same rule as for client files: an oversized partial is deleted, an exact-size one skips
        // the download, and a shorter one resumes.
        if (offset > release.Size)
        {
            File.Delete(partial);
            offset = 0;
        }

        if (offset < release.Size)
            await DownloadAsync(release, partial, offset, progress, cancellation);

        // A partial file is only ever promoted after this hash check. A mismatch deletes it, so
        // the next attempt downloads from scratch.
        if (!await MatchesPackageAsync(partial, release, cancellation))
        {
            File.Delete(partial);
            throw new InvalidDataException("O pacote não confere com o SHA-256 publicado. Tente baixá-lo novamente.");
        }
        cancellation.ThrowIfCancellationRequested();
        ensureGameClosed();
        if (release.Overlay)
        {
            if (!File.Exists(target))
                throw new InvalidDataException("Instale o cliente completo antes da atualização incremental.");
            var merged = target + ".merge";
            var receipt = target + ".release";
            // Records each loose file moved aside, so it can be put back if the merge fails before
            // the package swap.
            var moved = new List<(string Original, string Backup)>();
            var committed = false;
            File.Delete(merged);
            try
            {
                await Task.Run(() => GrfOverlay.Merge(target, partial, merged, cancellation),
                    cancellation);
                cancellation.ThrowIfCancellationRequested();
                ensureGameClosed();
                // Each run gets its own backup folder under patch-backups, so backups from earlier
                // patches are not overwritten.
                var backup = Path.Combine(directory, "patch-backups", Guid.NewGuid().ToString("N"));
                foreach (var loose in GrfOverlay.LooseOverrides(directory, partial))
                {
                    var saved = Path.Combine(backup, Path.GetRelativePath(directory, loose));
                    Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                    File.Move(loose, saved);
                    moved.Add((loose, saved));
                }
                // Once the merged package replaces the target, committed stops the catch block
                // from restoring the loose files.
                File.Replace(merged, target, target + ".bak");
                committed = true;

                // Troca todos os arquivos antes do recibo. Se algum download
                // falhar, a próxima execução tenta a atualização completa.
                await InstallClientFiles(directory, release, ensureGameClosed, progress, cancellation);
                // The receipt is written to a temporary file and then moved over the real one, so
                // a crash never leaves a half-written receipt. It is written last, so a failure in
                // InstallClientFiles leaves no matching receipt.
                File.WriteAllText(receipt + ".tmp", AppliedRelease(target, release));
                File.Move(receipt + ".tmp", receipt, overwrite: true);
                File.Delete(partial);
            }
            catch
            {
                // Depois da troca do pacote, uma falha não restaura
                // arquivos avulsos antigos sobre um Legacy.grf já novo.
                if (!committed)
                    foreach (var move in moved.AsEnumerable().Reverse())
                        File.Move(move.Backup, move.Original);
                throw;
            }
            finally
            {
                // File.Delete does not throw when the file is absent, so this cleanup is harmless
                // if the merge never created these files.
                File.Delete(merged);
                File.Delete(receipt + ".tmp");
            }
            progress.Report(100);
            return;
        }
        // A full package needs no receipt, because MatchesAsync checks it by hash. The client
        // files are installed only after the package swap.
        if (File.Exists(target))
            File.Replace(partial, target, target + ".bak");
        else
            File.Move(partial, target);
        await InstallClientFiles(directory, release, ensureGameClosed, progress, cancellation);
        progress.Report(100);
    }

    /// <summary>
    /// Baixa o pacote para um arquivo parcial. Interrupções são retomadas no
    /// próximo clique; o arquivo só é promovido após conferir o SHA-256.
    /// </summary>
    async Task DownloadAsync(Release release, string partial, long offset,
        IProgress<double> progress, CancellationToken cancellation)
    {
        // With an offset, a Range header such as "bytes=400-" asks the server to resume from
        // there.
        using var request = new HttpRequestMessage(HttpMethod.Get, release.DownloadUri);
        if (offset > 0)
            request.Headers.Range = new RangeHeaderValue(offset, null);

        using var response = await http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        if (response.StatusCode == HttpStatusCode.OK)
        {
            // A 200 response carries the whole body. Resetting the offset makes the file open in
            // Create mode and truncate the stale partial data.
            offset = 0; // O servidor ignorou o pedido de retomada.
        }
        else
        {
            var range = response.Content.Headers.ContentRange;
            // A resume is accepted only for an exact match. For example, size 1000 and offset 400
            // require Content-Range "bytes 400-999/1000".
            if (response.StatusCode != HttpStatusCode.PartialContent ||
                range?.Unit != "bytes" || range.From != offset ||
                range.To != release.Size - 1 || range.Length != release.Size)
            {
                throw new InvalidDataException("O servidor respondeu com um intervalo incompatível.");
            }
        }
        // When present, Content-Length must equal the remaining bytes. In the example above that
        // is 1000 − 400 = 600.
        if (response.Content.Headers.ContentLength is { } announced &&
            announced != release.Size - offset)
        {
            throw new InvalidDataException("O tamanho anunciado pelo servidor não confere.");
        }

        await using var source = await response.Content.ReadAsStreamAsync(cancellation);
        await using var destination = new FileStream(partial, offset == 0 ? FileMode.Create : FileMode.Append,
            FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
        var buffer = new byte[128 * 1024];
        long lastReport = -1;
        while (true)
        {
            // Idle timeout: conexão suspensa não pode travar a tela do launcher.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            idle.CancelAfter(TimeSpan.FromSeconds(45));
            int read;
            try
            {
                read = await source.ReadAsync(buffer, idle.Token);
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                throw new IOException("Download sem resposta. Clique em Atualizar para retomar.");
            }
            if (read == 0) break;
            // Checks each chunk before writing it, so the partial file never grows past the
            // manifest size.
            if (read > release.Size - offset)
                throw new InvalidDataException("O servidor enviou mais dados do que o manifesto permite.");
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellation);
            offset += read;
            var percent = (int)(offset * 100.0 / release.Size);
            if (percent != lastReport)
            {
                progress.Report(percent);
                lastReport = percent;
            }
        }
        // An early end of stream leaves a valid prefix on disk, which the next attempt resumes
        // from its length.
        if (offset != release.Size)
            throw new IOException("Download interrompido. Clique em Atualizar para continuar.");
    }
}

sealed record Release(string Version, string Url, long Size, string Sha256, bool Overlay = false,
    ClientFile[]? Files = null)
{
    /// <summary>
    /// Web defaults make property names case-insensitive and camelCase, matching JSON fields such
    /// as "sha256".
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public const string PackageName = "Legacy.grf";

    /// <summary>Bloqueia URLs sem HTTPS, com credenciais ou com fragmento.</summary>
    public static Uri Https(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 ||
            uri.Fragment.Length != 0)
        {
            throw new InvalidDataException("Use uma URL HTTPS direta, sem credenciais ou fragmento.");
        }
        return uri;
    }

    [JsonIgnore]
    public Uri DownloadUri => Https(Url);

    /// <summary>Recusa versão, tamanho, hash ou caminhos malformados antes do download.</summary>
    public void Validate()
    {
        // The discard triggers the HTTPS check on Url.
        _ = DownloadUri;
        // The SHA-256 must be exactly 64 hex characters (32 bytes), the size must be positive and
        // the version non-blank and at most 80 characters.
        if (string.IsNullOrWhiteSpace(Version) || Version.Length > 80 ||
            Size <= 0 || Sha256 is not { Length: 64 } ||
            !Sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Manifesto com versão, tamanho ou SHA-256 inválido.");
        }
        if (Files is { Length: > 100 })
            throw new InvalidDataException("Arquivos demais na atualização.");
        // Duplicate detection ignores case, so "System/a.dll" and "system/A.dll" count as the same
        // file.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Files ?? [])
        {
            file.Download.Validate();
            // Paths use "/" only and must start under System. Empty, ".", ".." and trailing-dot or
            // trailing-space segments are refused, as are invalid filename characters.
            if (!file.Path.StartsWith("System/", StringComparison.OrdinalIgnoreCase) ||
                file.Path.Contains('\\') || !paths.Add(file.Path) ||
                file.Path.Split('/').Any(part => part.Length == 0 || part is "." or ".." ||
                    part.EndsWith('.') || part.EndsWith(' ') ||
                    part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            {
                throw new InvalidDataException("Caminho inválido nos arquivos do cliente.");
            }
        }
    }

    public static async Task<string> DigestAsync(Stream stream, CancellationToken cancellation = default) =>
        Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation));

    /// <summary>Lê o envelope e confere a assinatura antes de interpretar a carga útil.</summary>
    public static Release Verify(byte[] document, string publicKey)
    {
        // The signed envelope is parsed first. Only its payload bytes are trusted, and only after
        // the signature check.
        var wrapper = JsonSerializer.Deserialize<SignedRelease>(document, Json)
            ?? throw new InvalidDataException("Manifesto vazio.");
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKey);
        // Only a 256-bit ECDSA key is accepted, and the signature is checked over the raw payload
        // with SHA-256.
        if (key.KeySize != 256 || !key.VerifyData(wrapper.Payload, wrapper.Signature,
            HashAlgorithmName.SHA256))
            throw new InvalidDataException("A assinatura do manifesto é inválida.");
        using var payload = JsonDocument.Parse(wrapper.Payload);
        // An incremental release is wrapped in a "patch" object. Its presence must agree with the
        // Overlay flag, so a full manifest cannot be read as a patch or the reverse.
        var isOverlay = payload.RootElement.TryGetProperty("patch", out var overlay);
        var release = JsonSerializer.Deserialize<Release>(isOverlay
            ? overlay : payload.RootElement, Json)
            ?? throw new InvalidDataException("Manifesto vazio.");
        if (isOverlay != release.Overlay)
            throw new InvalidDataException("Formato de manifesto incompatível.");
        release.Validate();
        return release;
    }
}

sealed record ClientFile(string Path, string Url, long Size, string Sha256)
{
    /// <summary>
    /// Wraps a client file as a Release, so the same Validate, hashing and download code applies.
    /// The fixed version string passes the version check.
    /// </summary>
    public Release Download => new("client-file", Url, Size, Sha256);
}
