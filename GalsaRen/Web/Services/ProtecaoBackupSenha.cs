/*
 * Seals a snapshot under a key derived from a user password and opens it again, using the same
 * descriptor-plus-snapshot framing as the machine-key format but its own header. Gravar derives
 * the key with PBKDF2 from a fresh random salt and encrypts. Recuperar validates the header,
 * derives the same key from the stored salt and decrypts. EhFormatoNovo recognises this format by
 * its first eight bytes.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Text;
using System.Text.Json;

namespace GalsaRen.Web.Services;

internal static class ProtecaoBackupSenha
{
    /// <summary>
    /// Writing and reading must use the same iteration count, or existing packages can no longer be
    /// opened.
    /// </summary>
    private const int Iteracoes = 600_000;
    private const long Limite=128L*1024*1024;
    private static ReadOnlySpan<byte> Magia => "EUPBAK02"u8;
    /// <summary>
    /// Appended to the header as associated data, this ties the ciphertext to this format as well
    /// as to the header bytes.
    /// </summary>
    private static ReadOnlySpan<byte> Contexto => "GalsaRen/Backup/Senha/v2"u8;
    internal static bool EhFormatoNovo(string caminho)
    {
        using var arquivo=File.OpenRead(caminho);Span<byte> m=stackalloc byte[8];
        // A file shorter than eight bytes returns false instead of throwing.
        return arquivo.Read(m)==m.Length&&m.SequenceEqual(Magia);
    }
    internal static void Gravar(string snapshot,string destino,DescritorPortatil descritor,string senha)
    {
        // The password must be 1 to 256 characters long and the snapshot no larger than Limite.
        if(string.IsNullOrEmpty(senha)||senha.Length>256||new FileInfo(snapshot).Length>Limite)throw new InvalidDataException();
        var interiorPlano=File.ReadAllBytes(snapshot);byte[]? interior=null;
        var sal=RandomNumberGenerator.GetBytes(16);var nonce=RandomNumberGenerator.GetBytes(12);
        var chave=Rfc2898DeriveBytes.Pbkdf2(senha,sal,Iteracoes,HashAlgorithmName.SHA256,32);
        try{
         using var ms=new MemoryStream();
         using(var bw=new BinaryWriter(ms,Encoding.UTF8,leaveOpen:true)){
          var descritorBytes=JsonSerializer.SerializeToUtf8Bytes(descritor);
          bw.Write(descritorBytes.Length);bw.Write(descritorBytes);
          bw.Write(interiorPlano.Length);bw.Write(interiorPlano);
         }
         interior=ms.ToArray();
         // The header holds the magic at bytes 0–7, the salt at 8–23, the nonce at 24–35 and the
         // little-endian ciphertext length at 36–43.
         var cab=new byte[44];Magia.CopyTo(cab);sal.CopyTo(cab,8);nonce.CopyTo(cab,24);BinaryPrimitives.WriteInt64LittleEndian(cab.AsSpan(36),interior.Length);
         var cifrado=new byte[interior.Length];var tag=new byte[16];
         using(var ae=new AesGcm(chave,16))ae.Encrypt(nonce.AsSpan(),interior,cifrado,tag,[..cab,..Contexto]);
         using var arquivo=new FileStream(destino,FileMode.CreateNew,FileAccess.Write,FileShare.None);
         arquivo.Write(cab);arquivo.Write(tag);arquivo.Write(cifrado);arquivo.Flush(flushToDisk:true);
        }finally{CryptographicOperations.ZeroMemory(chave);CryptographicOperations.ZeroMemory(interiorPlano);if(interior is not null)CryptographicOperations.ZeroMemory(interior);}
    }
    internal static DescritorPortatil Recuperar(string pacote,string destino,string senha,bool validarEstrutura=true)
    {
        // An empty or overlong password fails here, before the file is opened.
        if(string.IsNullOrEmpty(senha)||senha.Length>256)throw new CryptographicException();
        using var entrada=new FileStream(pacote,FileMode.Open,FileAccess.Read,FileShare.Read);var cab=new byte[44];entrada.ReadExactly(cab);
        var n=BinaryPrimitives.ReadInt64LittleEndian(cab.AsSpan(36));
        // These checks run before the costly key derivation, so a malformed file fails quickly.
        // The file must be exactly 44 + 16 + n bytes.
        if(!cab.AsSpan(0,8).SequenceEqual(Magia)||n<1||n>Limite+8*1024||entrada.Length!=60+n)throw new InvalidDataException();
        var tag=new byte[16];entrada.ReadExactly(tag);var cifrado=new byte[checked((int)n)];entrada.ReadExactly(cifrado);
        var plano=new byte[cifrado.Length];
        var chave=Rfc2898DeriveBytes.Pbkdf2(senha.AsSpan(),cab.AsSpan(8,16),Iteracoes,HashAlgorithmName.SHA256,32);string? temporario=null;
        try{
         using(var ae=new AesGcm(chave,16))ae.Decrypt(cab.AsSpan(24,12),cifrado,tag,plano,[..cab,..Contexto]);
         using var mem=new MemoryStream(plano);using var br=new BinaryReader(mem,Encoding.UTF8,true);
         var tam=br.ReadInt32();if(tam<1||tam>4096)throw new InvalidDataException();
         var d=JsonSerializer.Deserialize<DescritorPortatil>(br.ReadBytes(tam));var interno=br.ReadInt32();
         // Only version 2, this type and the Manual category are accepted, and the remaining bytes
         // must equal the snapshot length exactly.
         if(d is null||d.Versao!=2||d.Tipo!="GALSAREN-PORTATIL-SENHA-AES256GCM-V2"||d.Categoria!="Manual"||interno<1||interno>Limite||mem.Length-mem.Position!=interno)throw new InvalidDataException();
         var snapshot=plano.AsSpan((int)mem.Position,interno);
         if(Convert.ToHexString(SHA256.HashData(snapshot))!=d.HashSnapshot)throw new InvalidDataException();
         ArquivosBackupPortatil.Conferir(destino);temporario=destino+"."+Guid.NewGuid().ToString("N")+".tmp";
         using(var saida=new FileStream(temporario,FileMode.CreateNew,FileAccess.Write,FileShare.None)){saida.Write(snapshot);saida.Flush(flushToDisk:true);}
         // validarEstrutura is passed to the fingerprint calculation, and a mismatch leaves
         // destino untouched because the finally block deletes the temp file.
         if(ImpressaoBackupPortatil.Calcular(temporario,validarEstrutura)!=d.Impressao)throw new InvalidDataException();
         File.Move(temporario,destino,overwrite:false);return d;
        }finally{CryptographicOperations.ZeroMemory(chave);CryptographicOperations.ZeroMemory(plano);if(temporario is not null&&File.Exists(temporario))File.Delete(temporario);}
    }
}
