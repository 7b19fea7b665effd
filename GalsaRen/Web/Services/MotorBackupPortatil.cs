/*
 * Takes an encrypted, verified copy of the SQLite database into the automatic-backup folder. When
 * the data fingerprint matches the newest existing copy, that copy is reused instead. Executar
 * holds an exclusive lock file for the whole run and verifies the existing copies. It then
 * snapshots the live database into a staging folder, publishes a package only when the data
 * changed, rewrites the catalogue and trims to the 30 newest copies. Expected failures become a
 * Falhou result, and staging temporaries are deleted in the finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace GalsaRen.Web.Services;

internal sealed class MotorBackupPortatil
{
    private readonly OrigemBackupPortatil ambiente;
    private readonly IProtecaoPortatil protecao;
    public MotorBackupPortatil(OrigemBackupPortatil ambiente,IProtecaoPortatil protecao){this.ambiente=ambiente;this.protecao=protecao;}
    private string CatalogoPortatilPath=>Path.Combine(ambiente.Automaticos,"catalogo.json");
    private string Nome(Guid id)=>"auto-"+id.ToString("N")+protecao.Extensao;
    
    /// <summary>
    /// The optional falha callback is called with a stage label at each step. An exception it
    /// throws ends the run as though that step had failed.
    /// </summary>
    internal ResultadoMotorPortatil Executar(Action<string>falha=null)
    {
        if(!protecao.Disponivel)return new ResultadoMotorPortatil("Bloqueado",true,"Backup automático não ativado: recuperação criptográfica pendente.",0);
        string snapshot=null,pacote=null,catalogoTemporario=null,staging=null;
        try
        {
            ambiente.Conferir();
            OrigemBackupPortatil.Seguro(ambiente.Automaticos);Directory.CreateDirectory(ambiente.Automaticos);
            FileStream travaExecucao;
            // FileShare.None makes the lock exclusive, so a second run gets an IOException and
            // reports EmAndamento instead of working in parallel. The lock is released when the
            // stream is disposed.
            try{travaExecucao=new FileStream(Path.Combine(ambiente.Automaticos,"execucao.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
            catch(IOException){return new ResultadoMotorPortatil("EmAndamento",true,"Uma cópia já está em processamento.",0);}
            using(travaExecucao)
            {
            staging=Path.Combine(ambiente.Automaticos,"staging");OrigemBackupPortatil.Seguro(staging);Directory.CreateDirectory(staging);
            var existentes=new List<(string Caminho,DescritorPortatil Descritor)>();
            foreach(var arq in Directory.EnumerateFiles(ambiente.Automaticos,"auto-*"+protecao.Extensao))
            {
                OrigemBackupPortatil.Seguro(arq);
                var d=protecao.Verificar(arq,staging);
                // A copy counts only if its descriptor is automatic, has this origin and a
                // non-empty Copia, and matches its own file name. Any other file is neither reused
                // nor rotated.
                if(d!=null&&d.Categoria=="Automatico"&&d.Origem==ambiente.Origem&&d.Copia!=Guid.Empty&&Path.GetFileName(arq)==Nome(d.Copia))existentes.Add((arq,d));
            }
            // Picks the newest copy by OrdemUtc, with ties broken by Copia. When no copy exists,
            // this yields a default tuple whose Descritor is null.
            var melhor=existentes.OrderByDescending(x=>x.Descritor.OrdemUtc).ThenByDescending(x=>x.Descritor.Copia).FirstOrDefault();
            bool divergenciaCatalogo=false;
            if(melhor.Descritor!=null)
            {
                CatalogoPortatil cat=null;
                try
                {
                    OrigemBackupPortatil.Seguro(CatalogoPortatilPath);
                    // A catalogue of 4096 bytes or more, or one that is missing or unparsable,
                    // leaves cat null, and that counts as divergence.
                    if(System.IO.File.Exists(CatalogoPortatilPath)&&new FileInfo(CatalogoPortatilPath).Length<4096)
                        cat=JsonSerializer.Deserialize<CatalogoPortatil>(System.IO.File.ReadAllText(CatalogoPortatilPath));
                }
                catch(JsonException){}
                // Divergence only changes the reported status, because the catalogue is rewritten
                // on every successful run.
                divergenciaCatalogo=cat==null||cat.Versao!=1||cat.Origem!=ambiente.Origem||cat.Ultima!=melhor.Descritor.Copia||cat.Impressao!=melhor.Descritor.Impressao;
            }
            falha?.Invoke("antes-snapshot");
            snapshot=Path.Combine(staging,"snapshot-"+Guid.NewGuid().ToString("N")+".db");
            using(var src=OrigemBackupPortatil.Abrir(ambiente.Banco,SqliteOpenMode.ReadOnly))
            using(var dst=OrigemBackupPortatil.Abrir(snapshot,SqliteOpenMode.ReadWriteCreate))
            {
                src.BackupDatabase(dst);
                ValidacaoBackupSqlite.Validar(dst,true,null);
            }
            falha?.Invoke("apos-snapshot");
            var impressao=ImpressaoBackupPortatil.Calcular(snapshot,true);
            DescritorPortatil descritor;
            // Equal fingerprints mean nothing changed since the newest copy, so it is reused and
            // no package is written.
            if(melhor.Descritor!=null&&(melhor.Descritor.Impressao==impressao))descritor=melhor.Descritor;
            else
            {
                string hash;using(var f=File.OpenRead(snapshot))hash=Convert.ToHexString(SHA256.HashData(f));
                var ordem=DateTimeOffset.UtcNow.UtcTicks;
                // Keeps ordering strictly increasing even if the clock went back. For example,
                // with now at 100 ticks and the newest copy at 150, ordem becomes 151.
                if(melhor.Descritor!=null)ordem=Math.Max(ordem,checked(melhor.Descritor.OrdemUtc+1));
                descritor=new DescritorPortatil(1,protecao.Tipo,ambiente.Origem,Guid.NewGuid(),ordem,impressao,hash,"Automatico");
                pacote=Path.Combine(staging,"pacote-"+Guid.NewGuid().ToString("N")+".tmp");
                protecao.Gravar(snapshot,pacote,descritor);
                // The package is read back and must give exactly the descriptor that was written
                // before it may be published.
                if(protecao.Verificar(pacote,staging)!=descritor)throw new InvalidDataException("Cópia não validada.");
                falha?.Invoke("antes-publicar");
                // With overwrite set to false, an existing file of the same name makes Move throw
                // rather than be replaced.
                File.Move(pacote,Path.Combine(ambiente.Automaticos,Nome(descritor.Copia)),false);
                falha?.Invoke("apos-publicar");
                existentes.Add((Path.Combine(ambiente.Automaticos,Nome(descritor.Copia)),descritor));
            }
            falha?.Invoke("antes-catalogo");
            catalogoTemporario=Path.Combine(staging,"catalogo-"+Guid.NewGuid().ToString("N")+".tmp");
            using(var c=new FileStream(catalogoTemporario,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                // Flush(true) pushes the bytes to disk before the rename replaces the previous
                // catalogue.
                JsonSerializer.Serialize(c,new CatalogoPortatil(1,ambiente.Origem,descritor.Copia,impressao));c.Flush(true);
            }
            OrigemBackupPortatil.Seguro(CatalogoPortatilPath);File.Move(catalogoTemporario,CatalogoPortatilPath,true);
            falha?.Invoke("apos-catalogo");
            falha?.Invoke("antes-rotacao");
            bool rotacaoComAviso=false;
            int removidas=0;
            // Keeps the 30 newest entries, including one just published. For example, 32 entries
            // give two deletions.
            foreach(var antiga in existentes.OrderByDescending(x=>x.Descritor.OrdemUtc).ThenByDescending(x=>x.Descritor.Copia).Skip(30))
            {
                // A failed deletion does not fail the run; it only raises a rotation warning.
                try{falha?.Invoke("rotacionar");OrigemBackupPortatil.Seguro(antiga.Caminho);File.Delete(antiga.Caminho);removidas++;}
                catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException){rotacaoComAviso=true;}
            }
            // With 32 entries and one failed deletion, removidas is 1 and restantes is 31.
            int restantes=existentes.Count-removidas;
            bool semAlteracoes=melhor.Descritor?.Copia==descritor.Copia;
            // A rotation warning takes precedence, then a reused copy with a divergent catalogue,
            // then a reused copy, and otherwise Criado.
            return new ResultadoMotorPortatil(rotacaoComAviso?"CriadoComAvisoRotacao":semAlteracoes?divergenciaCatalogo?"RecuperadoSemAlteracoes":"SemAlteracoes":"Criado",true,semAlteracoes?"Nenhuma alteração nova; cópia existente conferida.":"Cópia criptografada concluída; proteção: "+protecao.Tipo+".",restantes);
            }
        }
        catch(Exception ex) when(ex is IOException||ex is InvalidDataException||ex is UnauthorizedAccessException||ex is InvalidOperationException||ex is SqliteException||ex is BackupIncompativelException)
        {return new ResultadoMotorPortatil("Falhou",true,"Não foi possível concluir a cópia. Você pode encerrar; alterações permanecem pendentes de verificação.",0);}
        finally
        {
            // Removes the snapshot, package and catalogue temporaries along with any -wal and -shm
            // companions, ignoring deletion errors. A published package has already been moved
            // out, so it is not touched.
            foreach(var item in new[]{snapshot,pacote,catalogoTemporario})
            {
                if(item==null)continue;
                foreach(var arq in new[]{item,item+"-wal",item+"-shm"})
                {
                    try{if(System.IO.File.Exists(arq))System.IO.File.Delete(arq);}
                    catch(IOException){}catch(UnauthorizedAccessException){}
                }
            }
        }
    }
}
