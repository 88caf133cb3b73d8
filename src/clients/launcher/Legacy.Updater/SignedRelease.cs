/*
 * Reads, rewrites and compares GRF 2.0 archives. Each archive is a 46-byte header, then a block of
 * entry data, then a zlib-compressed index whose position the header stores. Read parses and
 * bounds-checks that index into a dictionary keyed by an ASCII-lowercased name, and every public
 * method starts from that dictionary. CreateDelta copies entries that are new or changed relative
 * to a baseline into a fresh archive. Merge appends a package's entries after a base archive's
 * data block so they replace same-named entries. Both outputs finish in WriteIndex, which appends
 * the new index and then patches the header.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using static System.Text.Encoding;

namespace Legacy.Update;

// Delta GRF implementation: strict GRF 2.0 parser, canonical case-insensitive index,
// canonical index reconstruction and bounded one-pass copies.
internal sealed record SignedRelease(byte[] Payload, byte[] Signature);

internal static class GrfOverlay
{
    /// <summary>
    /// Size is the stored byte count that gets compared, Aligned is the count actually copied, and
    /// Offset is measured from the end of the header. Only entries with flag bit 1 are
    /// bounds-checked and compared as carrying data.
    /// </summary>
    private sealed record Entry(string Name,int Size,int Aligned,int Expanded,byte Flags,uint Offset);

    private const int HeaderSize = 46;

    /// <summary>
    /// Leaves the stream positioned after the index, so callers must reposition before copying. The
    /// raw header is returned so the writers can reuse it.
    /// </summary>
    private static (byte[] Header,Dictionary<string,Entry> Entries) Read(FileStream file)
    {
        var header = new byte[HeaderSize]; file.ReadExactly(header);
        // Requires the 16-byte signature and version 0x200 at offset 42.
        if (!header.AsSpan(0,16).SequenceEqual("Master of Magic\0"u8) || BitConverter.ToUInt32(header,42)!=0x200)
            throw new InvalidDataException("Legacy.grf deve usar o formato GRF 2.0.");
        // The uint at offset 30 counts from the end of the header, so a value of 1000 puts the
        // index at byte 1046.
        long indexPosition=HeaderSize+BitConverter.ToUInt32(header,30); file.Position=indexPosition;
        using var input=new BinaryReader(file,Encoding.Latin1,true);
        var compressedSize=input.ReadInt32();var unpackedSize=input.ReadInt32();
        // The 128 MiB cap on the unpacked size stops a crafted header from forcing a huge
        // allocation.
        if(compressedSize<=0 || compressedSize>file.Length-file.Position || unpackedSize<0 || unpackedSize>134217728)throw new InvalidDataException("Índice GRF inválido.");
        var index=new byte[unpackedSize];
        // The inflated data must fill the buffer exactly and then end. ReadExactly throws if the
        // data is short, and the check below rejects any extra bytes.
        using(var inflater=new ZLibStream(new MemoryStream(input.ReadBytes(compressedSize)),CompressionMode.Decompress)){inflater.ReadExactly(index);
        if(inflater.ReadByte()!=-1)throw new InvalidDataException("Tamanho do índice GRF inválido.");}
        var entries=new Dictionary<string,Entry>(StringComparer.Ordinal);
        using(var reader=new BinaryReader(new MemoryStream(index),Latin1))while(reader.BaseStream.Position<index.Length){
         // A name runs to the next zero byte and must be 1 to 1024 bytes long. A missing
         // terminator makes IndexOf return -1, which fails the same test.
         int start=(int)reader.BaseStream.Position;int end=Array.IndexOf(index,(byte)0,start);if(end<=start||end-start>1024)throw new InvalidDataException("Nome inválido no índice GRF.");
         string name=Latin1.GetString(index,start,end-start);reader.BaseStream.Position=end+1;
         var entry=new Entry(name,reader.ReadInt32(),reader.ReadInt32(),reader.ReadInt32(),reader.ReadByte(),reader.ReadUInt32());
         // The aligned block of a data-bearing entry must end at or before the index, so copies
         // never read index bytes.
         if((entry.Flags&1)!=0 && (entry.Size<0||entry.Aligned<entry.Size||entry.Expanded<0||(long)HeaderSize+entry.Offset+entry.Aligned>indexPosition))throw new InvalidDataException("Entrada GRF fora dos limites do arquivo.");
         // A later name that differs only in ASCII case silently replaces the earlier entry.
         entries[Key(name)]=entry;
        }
        return(header,entries);
    }

    /// <summary>
    /// Lowercases only A to Z, so 'DATA\Tex\A.bmp' becomes 'data\tex\a.bmp' while letters such as
    /// 'À' stay unchanged, and the result never depends on culture.
    /// </summary>
    private static string Key(string name)=>string.Create(name.Length,name,(buffer,source)=>{for(int i=0;i<source.Length;i++)buffer[i]=source[i] is >='A' and <='Z' ? (char)(source[i]+32) : source[i];});
    /// <summary>
    /// Returns the full paths of existing files under the data folder whose names match a package
    /// entry.
    /// </summary>
    public static string[] LooseOverrides(string directory,string package)
    {
        using var file=File.OpenRead(package);var entries=Read(file).Entries;var root=Path.GetFullPath(directory);
        if(!Path.EndsInDirectorySeparator(root))root+=Path.DirectorySeparatorChar;
        var prefix=Path.Combine(root,"data")+Path.DirectorySeparatorChar;Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);var korean=Encoding.GetEncoding(949);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each name is tried as stored and again as its Latin1 bytes decoded with code page 949.
        foreach(var entry in entries.Values)
        foreach(var name in new[]{entry.Name,korean.GetString(Latin1.GetBytes(entry.Name))})
        {
            var relative=name.Replace('\\',Path.DirectorySeparatorChar);
            if(!relative.StartsWith("data"+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))continue;
            var path=Path.GetFullPath(Path.Combine(root,relative));
            // GetFullPath collapses '..' segments, so 'data\..\x.exe' resolves outside the data
            // prefix and aborts the whole call rather than being skipped.
            if(!path.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Caminho externo no pacote de atualização.");
            if(!File.Exists(path))continue;
            // Walks from the file up to, but not including, the root, and refuses to continue if
            // any step is a reparse point.
            for(var current=path;current.Length>root.Length;current=Path.GetDirectoryName(current)!)if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("Remova o link de arquivo da pasta data antes de atualizar.");
            // The case-insensitive set merges the two decodings when both resolve to the same
            // file.
            seen.Add(path);
        }
        return seen.ToArray();
    }

    /// <summary>
    /// Copies the entry's Aligned bytes to the target's current position in buffer-sized chunks,
    /// checking for cancellation before each chunk. The caller records the new offset before
    /// calling.
    /// </summary>
    private static void Transfer(FileStream source,FileStream target,Entry entry,byte[] buffer,CancellationToken cancellation)
    {
        source.Position=HeaderSize+entry.Offset;var left=entry.Aligned;
        while(left>0){cancellation.ThrowIfCancellationRequested();int n=Math.Min(left,buffer.Length);source.ReadExactly(buffer.AsSpan(0,n));target.Write(buffer,0,n);left-=n;}
    }
    private static void WriteIndex(FileStream output,byte[] header,IEnumerable<Entry> entries)
    {
        // Captured before anything is appended, because the index starts where the data ends. The
        // checked conversion throws if that position exceeds the uint range.
        uint indexPosition=checked((uint)(output.Position-HeaderSize));
        using var raw=new MemoryStream();using(var writer=new BinaryWriter(raw,Latin1)){int count=0;foreach(var entry in entries){writer.Write(Latin1.GetBytes(entry.Name));writer.Write((byte)0);writer.Write(entry.Size);writer.Write(entry.Aligned);writer.Write(entry.Expanded);writer.Write(entry.Flags);writer.Write(entry.Offset);count++;}
         using var packed=new MemoryStream();using(var deflate=new ZLibStream(packed,CompressionLevel.Optimal,true)){raw.Position=0;raw.CopyTo(deflate);}
         // Writes the compressed length, then the raw length, then the zlib bytes, which is the
         // layout Read expects.
         using var index=new BinaryWriter(output,Latin1,true);index.Write(checked((int)packed.Length));index.Write(checked((int)raw.Length));packed.WriteTo(output);
         // Restores the header, then offset 30 gets the new index position, 34 gets zero and 38
         // gets the entry count plus seven. Bytes from 42 onward keep the version.
         output.Position=0;output.Write(header);output.Position=30;index.Write(indexPosition);index.Write(0);index.Write(checked(count+7));
         output.Flush(true);}
    }
    public static void Merge(string path,string package,string outputPath,CancellationToken cancellation)
    {
        using var first=File.OpenRead(path);var (header,entries)=Read(first);
        // Every package entry must have flags exactly 1, and an empty package is rejected.
        using var second=File.OpenRead(package);var replacements=Read(second);if(replacements.Entries.Count==0||replacements.Entries.Values.Any(e=>e.Flags!=1))throw new InvalidDataException("O pacote deve conter entradas GRF 2.0 compactadas e sem criptografia interna.");
        using var output=new FileStream(outputPath,FileMode.CreateNew,FileAccess.ReadWrite);
        // 46-byte copy-through header, then one streaming sequential file block copy.
        first.Position=0;var buffer=new byte[128*1024];var block=HeaderSize+(long)BitConverter.ToUInt32(header,30);
        // Copies the header and the whole old data block unchanged. The old index is dropped, and
        // data for replaced entries stays behind as unreferenced bytes.
        while(first.Position<block){cancellation.ThrowIfCancellationRequested();int n=checked((int)Math.Min(buffer.Length,block-first.Position));first.ReadExactly(buffer.AsSpan(0,n));output.Write(buffer,0,n);}
        // Each replacement is appended and given its new offset. For example, an old index offset
        // of 1000 followed by two replacements with Aligned 64 gives offsets 1000 and 1064.
        foreach(var entry in replacements.Entries.Values){entries[Key(entry.Name)]=entry with{Offset=checked((uint)(output.Position-HeaderSize))};Transfer(second,output,entry,buffer,cancellation);}
        WriteIndex(output,header,entries.Values);
        // Rereading the output reruns every check in Read and confirms that the entry count
        // survived the round trip.
        output.Position=0;if(Read(output).Entries.Count!=entries.Count)throw new InvalidDataException("O índice do Legacy.grf atualizado não confere.");
    }

    /// <summary>
    /// Entries in the baseline that are missing from current are not recorded in the delta.
    /// </summary>
    public static void CreateDelta(string baseline,string current,string outputPath)
    {
        using var before=File.OpenRead(baseline);var old=Read(before).Entries;
        using var after=File.OpenRead(current);var (header,latest)=Read(after);var left=new byte[131072];var right=new byte[left.Length];
        var changed=new List<Entry>();
        // Only data-bearing entries are compared, and any other flag value causes a failure only
        // when that entry is new or changed.
        foreach(var entry in latest.Values.Where(e=>(e.Flags&1)!=0))
            if(!old.TryGetValue(Key(entry.Name),out var previous) || !Same(before,previous,after,entry,left,right)){
                if(entry.Flags!=1)throw new InvalidDataException("Entrada criptografada não suportada no pacote: "+entry.Name);
                changed.Add(entry);
            }
        if(changed.Count==0)throw new InvalidDataException("Nenhuma entrada nova ou alterada.");
        using var output=new FileStream(outputPath,FileMode.CreateNew,FileAccess.ReadWrite);output.Write(header);
        // The right buffer is reused after Same has finished with it, and this copy cannot be
        // cancelled.
        var files=new List<Entry>();foreach(var entry in changed){files.Add(entry with{Offset=checked((uint)(output.Position-HeaderSize))});Transfer(after,output,entry,right,default);}
        WriteIndex(output,header,files);
    }
    /// <summary>
    /// Compares the metadata first, then only the first Size bytes and not the Aligned tail. With
    /// 131072-byte buffers, a 300000-byte entry is checked in three chunks.
    /// </summary>
    private static bool Same(FileStream a,Entry left,FileStream b,Entry right,byte[] first,byte[] second)
    {
        if(left.Size!=right.Size||left.Expanded!=right.Expanded||left.Flags!=right.Flags)return false;
        a.Position=HeaderSize+left.Offset;b.Position=HeaderSize+right.Offset;
        for(int remaining=left.Size;remaining>0;){int n=Math.Min(remaining,first.Length);a.ReadExactly(first.AsSpan(0,n));b.ReadExactly(second.AsSpan(0,n));if(!first.AsSpan(0,n).SequenceEqual(second.AsSpan(0,n)))return false;remaining-=n;}
        return true;
    }
}
