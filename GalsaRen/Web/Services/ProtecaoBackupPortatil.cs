/*
 * Seals a database snapshot into a portable AES-256-GCM package under a stored 32-byte key, and
 * opens such packages again. Gravar frames a JSON descriptor and the snapshot, then encrypts them
 * with the 112-byte header as associated data. Recuperar and Verificar both read the header
 * through Cabecalho and hand off to Extrair, which decrypts, checks the descriptor and hash, and
 * stages the snapshot in a temporary file before moving it into place.
 */
using Microsoft.Data.Sqlite;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalsaRen.Web.Services;

internal sealed class ProtecaoBackupPortatil(byte[] chave,byte[] envelope) : IProtecaoPortatil
{
    private byte[] Chave = chave;
    private byte[] Envelope = envelope;
    internal const long Limite=128L*1024*1024; // limite 128 MiB
    /// <summary>
    /// Only a 32-byte key and an 84-byte envelope are usable, because the envelope must fill header
    /// bytes 8 to 91 exactly.
    /// </summary>
    public bool Disponivel=>Chave.Length==32&&Envelope.Length==84;
    // Fecho AES-256-GCM; cabeçalho autenticado, IV, tag e comprimento incluídos.
    public string Tipo=>"GALSAREN-PORTATIL-AES256GCM-V1";
    public string Extensao=>".galsaren";
    public void Gravar(string snapshot,string destino,DescritorPortatil d)
    {
        if(!Disponivel||new FileInfo(snapshot).Length>Limite)throw new InvalidDataException();
        var planoComum=File.ReadAllBytes(snapshot);byte[]?interior=null;try{
        using var ms=new MemoryStream();
        using(var bw=new BinaryWriter(ms,Encoding.UTF8,leaveOpen:true)){
         var texto=JsonSerializer.SerializeToUtf8Bytes(d);
         // The plain layout is an Int32 descriptor length, the descriptor JSON, an Int32 snapshot
         // length and then the snapshot bytes, and Extrair reads it back in that order.
         bw.Write(texto.Length);bw.Write(texto);bw.Write(planoComum.Length);bw.Write(planoComum);
        }
        interior=ms.ToArray();
        // The header holds the magic at bytes 0–7, the envelope at 8–91, a random nonce at 92–103
        // and the little-endian ciphertext length at 104–111. The whole header is authenticated,
        // so any change to it fails the tag check.
        var cabecalho=new byte[112];"EUPBAK01"u8.CopyTo(cabecalho);Envelope.CopyTo(cabecalho,8);
        RandomNumberGenerator.Fill(cabecalho.AsSpan(92,12));BinaryPrimitives.WriteInt64LittleEndian(cabecalho.AsSpan(104,8),interior.Length);
        var cifrado=new byte[interior.Length];var tag=new byte[16];
        using(var ae=new AesGcm(Chave,16))ae.Encrypt(cabecalho.AsSpan(92,12),interior,cifrado,tag,cabecalho);
        // CreateNew throws if the destination exists, so an existing package is never overwritten.
        using var arquivo=new FileStream(destino,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        arquivo.Write(cabecalho);arquivo.Write(tag);arquivo.Write(cifrado);arquivo.Flush(flushToDisk:true);
        }finally{CryptographicOperations.ZeroMemory(planoComum);if(interior is not null)CryptographicOperations.ZeroMemory(interior);}
    }
    private static byte[] Cabecalho(Stream f)
    {
        var c=new byte[112];f.ReadExactly(c);var n=BinaryPrimitives.ReadInt64LittleEndian(c.AsSpan(104));
        // The upper bound leaves 8 KiB over Limite for the framing: two 4-byte lengths plus at
        // most 4096 descriptor bytes. The file must be exactly 112 + 16 + n bytes, so n = 1000
        // requires 1128.
        if(!c.AsSpan(0,8).SequenceEqual("EUPBAK01"u8)||n<1||n>Limite+8*1024||f.Length!=128+n)throw new InvalidDataException();
        return c;
    }
    public static DescritorPortatil Recuperar(string pacote,string destino,string segredo)
    {
        using var entrada=new FileStream(pacote,FileMode.Open,FileAccess.Read,FileShare.Read);
        // The recovered key is zeroed once extraction ends, whether it succeeds or throws.
        var h=Cabecalho(entrada);var chave=ChaveiroBackupPortatil.Recuperar(h.AsSpan(8,84).ToArray(),segredo);try{return Extrair(entrada,h,chave,destino);}finally{CryptographicOperations.ZeroMemory(chave);}
    }
    private static DescritorPortatil Extrair(Stream f,byte[] h,byte[] k,string destino)
    {
        var t=new byte[16];f.ReadExactly(t);var cifrado=new byte[checked((int)(f.Length-128))];f.ReadExactly(cifrado);
        var plano=new byte[cifrado.Length];string? temporario=null;
        try{
         using(var ae=new AesGcm(k,16))ae.Decrypt(h.AsSpan(92,12),cifrado,t,plano,h);
         using var mem=new MemoryStream(plano);using var br=new BinaryReader(mem,Encoding.UTF8,true);
         var n=br.ReadInt32();if(n<1||n>4096)throw new InvalidDataException();
         var d=JsonSerializer.Deserialize<DescritorPortatil>(br.ReadBytes(n));var pn=br.ReadInt32();
         // The bytes left after pn must equal pn exactly, so a valid tag still cannot carry
         // trailing or missing data.
         if(d is null||d.Versao!=1||(d.Categoria!="Automatico"&&d.Categoria!="Manual")||d.Tipo!="GALSAREN-PORTATIL-AES256GCM-V1"||pn<1||pn>Limite||mem.Length-mem.Position!=pn)throw new InvalidDataException();
         var snapshot=plano.AsSpan((int)mem.Position,pn);
         if(Convert.ToHexString(SHA256.HashData(snapshot))!=d.HashSnapshot)throw new InvalidDataException();
         // The temp file is moved in only after its fingerprint matches, and the move without
         // overwrite fails if destino already exists. The finally block deletes any leftover temp
         // file.
         ArquivosBackupPortatil.Conferir(destino);temporario=destino+"."+Guid.NewGuid().ToString("N")+".tmp";
         using(var saida=new FileStream(temporario,FileMode.CreateNew,FileAccess.Write,FileShare.None)){saida.Write(snapshot);saida.Flush(flushToDisk:true);}
         if(ImpressaoBackupPortatil.Calcular(temporario,true)!=d.Impressao)throw new InvalidDataException();
         File.Move(temporario,destino,overwrite:false);return d;
        }finally{CryptographicOperations.ZeroMemory(plano);if(temporario is not null&&File.Exists(temporario))File.Delete(temporario);}
    }
    public DescritorPortatil? Verificar(string pacote,string staging)
    {
        var verificacao=Path.Combine(staging,$"validar-{Guid.NewGuid():N}.db");
        try{using var entrada=new FileStream(pacote,FileMode.Open,FileAccess.Read,FileShare.Read);
         // A package sealed under a different envelope returns null before any decryption, and the
         // staging copy is always deleted.
         var h=Cabecalho(entrada);if(!h.AsSpan(8,84).SequenceEqual(Envelope))return null;return Extrair(entrada,h,Chave,verificacao);
        }catch(Exception ex)when(ex is IOException or InvalidDataException or CryptographicException or JsonException or BackupIncompativelException or SqliteException)
        {return null;}
        finally{if(File.Exists(verificacao))File.Delete(verificacao);}
    }
}
