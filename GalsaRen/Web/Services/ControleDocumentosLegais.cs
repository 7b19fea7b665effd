/*
 * Holds each user's acceptance of the two legal documents, keyed so that a record is needed again
 * only when a document's material version changes. Atuais checks the catalogue history and picks
 * the newest entry per document. ApresentarAsync issues a protected, short-lived token for the
 * exact version shown, and RegistrarAsync checks that token against the current catalogue and user
 * before storing a sealed record. The signup, installer-import and batch paths write the same
 * record shape with different evidence tags. IntegridadeValida recomputes the seal so stored rows
 * can be checked later.
 */
using System.Globalization; using System.Security.Cryptography; using System.Text; using System.Text.Json; using GalsaRen.Web.Data; using GalsaRen.Web.Models; using Microsoft.AspNetCore.DataProtection; using Microsoft.EntityFrameworkCore; using Microsoft.Extensions.Hosting; namespace GalsaRen.Web.Services;
public sealed class ControleDocumentosLegais(AppDbContext db, ICatalogoDocumentosLegais catalogo, IDataProtectionProvider protecao, IHostEnvironment ambiente){
 /// <summary>
 /// The table uses IF NOT EXISTS, so GarantirEstruturaAsync can run on every start. Its primary key
 /// stores the value from Chave, so a second acceptance of the same material version collides
 /// instead of adding a row.
 /// </summary>
 public const string EstruturaSql="CREATE TABLE IF NOT EXISTS AceitesDocumentosLegais (\nId TEXT NOT NULL CONSTRAINT PK_AceitesDocumentosLegais PRIMARY KEY,\nUsuarioId INTEGER NOT NULL, IdentidadeHash TEXT NOT NULL, Documento TEXT NOT NULL,\nVersao TEXT NOT NULL, VersaoMaterial TEXT NOT NULL, HashConteudo TEXT NOT NULL,\nConteudo TEXT NOT NULL, Selo TEXT NOT NULL, Evidencia TEXT NOT NULL, AceitoUtc TEXT NOT NULL, Teste INTEGER NOT NULL\n);";
 public static Task GarantirEstruturaAsync(AppDbContext db)=>db.Database.ExecuteSqlRawAsync(EstruturaSql);
 public bool Ativo=>catalogo.Ativo;
 /// <summary>
 /// Returns an empty list when the catalogue is inactive. Otherwise it walks the history in
 /// catalogue order, and a later entry with the same Id overwrites an earlier one, so the last
 /// listed version of each document wins.
 /// </summary>
 public IReadOnlyList<DocumentoLegal> Atuais(){ if(!Ativo)return Array.Empty<DocumentoLegal>(); var atual=new Dictionary<string,DocumentoLegal>(); foreach(var d in catalogo.Historico){ if(!d.Teste&&(!d.Aprovado||d.Conteudo.Contains("NÃO PUBLICAR",StringComparison.OrdinalIgnoreCase)||d.Conteudo.Contains("NAO PUBLICAR",StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Rascunhos ou documentos sem aprovacao nao podem ser ativados.");
 if(d.Id is not ("TERMOS" or "PRIVACIDADE")||string.IsNullOrWhiteSpace(d.Versao)||d.Versao.Length>80||string.IsNullOrWhiteSpace(d.Conteudo)||string.IsNullOrWhiteSpace(d.Titulo))throw new InvalidOperationException("Catalogo legal invalido.");
 if(catalogo.Historico.Count(x=>x.Id==d.Id&&x.Versao==d.Versao)!=1)throw new InvalidOperationException("Versao legal repetida.");
 // With Material, VersaoMaterial must equal Versao. Any other value must be Editorial and must keep
 // the VersaoMaterial of an earlier entry for that Id. For example, TERMOS 1.0 (Material, material
 // 1.0) followed by 1.1 (Editorial, material 1.0) passes, and users who accepted 1.0 owe nothing
 // new.
 if(d.Alteracao==NaturezaAlteracaoLegal.Material?d.VersaoMaterial!=d.Versao:d.Alteracao!=NaturezaAlteracaoLegal.Editorial||!atual.TryGetValue(d.Id,out var anteriorClassificacao)||anteriorClassificacao.VersaoMaterial!=d.VersaoMaterial)throw new InvalidOperationException("Classifique explicitamente a alteracao material ou editorial.");
 atual[d.Id]=d;}
 // Exactly TERMOS and PRIVACIDADE must be present, and the whole history must be either all test
 // entries or all real ones.
 if(atual.Count!=2||catalogo.Historico.Select(x=>x.Teste).Distinct().Count()!=1)throw new InvalidOperationException("Os dois documentos devem estar publicados no catalogo.");
 // Test documents are allowed only in the development environment, and only when the database file
 // lies under the fixed build fixture directory.
 if(atual.Values.Any(x=>x.Teste)){var fonte=db.Database.GetDbConnection().DataSource;if(!ambiente.IsDevelopment()||!Path.GetFullPath(fonte).StartsWith(@"C:\GalsaRen-Build\Publicacoes\F102-Ficticio-",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Documentos TESTE somente em fixture isolada do BUILD.");}
 // Sorting by Id makes PRIVACIDADE come before TERMOS, so callers always get a stable order.
 return atual.Values.OrderBy(x=>x.Id).ToArray();}
 public static string Hash(string s)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
 /// <summary>
 /// The creation time is part of the hash, so a user recreated with the same Id and name gets a new
 /// identity and does not inherit old acceptances.
 /// </summary>
 public static string Identidade(UsuarioAcesso u)=>Hash($"{u.Id}|{u.NomeUsuario}|{u.CriadoEm:O}");
 /// <summary>
 /// The key uses VersaoMaterial rather than Versao, so editorial revisions keep matching existing
 /// records.
 /// </summary>
 private static string Chave(int usuario,string identidade,DocumentoLegal d)=>Hash($"{usuario}|{identidade}|{d.Id}|{d.VersaoMaterial}|{d.Teste}");
 /// <summary>
 /// Looks up all candidate keys in one query and returns the current documents whose key is not yet
 /// stored. Throws if the user does not exist.
 /// </summary>
 public async Task<IReadOnlyList<DocumentoLegal>> PendentesAsync(int usuario){var atuais=Atuais();var u=await db.UsuariosAcesso.AsNoTracking().SingleAsync(x=>x.Id==usuario);var id=Identidade(u);var ids=atuais.Select(d=>Chave(usuario,id,d)).ToArray();var existentes=(await db.AceitesDocumentosLegais.AsNoTracking().Where(x=>ids.Contains(x.Id)).ToArrayAsync()).Select(x=>x.Id).ToArray();return atuais.Where(d=>!existentes.Contains(Chave(usuario,id,d))).ToArray();}
 private IDataProtector Protetor()=>protecao.CreateProtector("GalsaRen.DocumentosLegais.Apresentacao.v1");
 /// <summary>
 /// The token binds the user, the identity hash, and the document's version and content hash, and
 /// it expires 30 minutes after it is issued.
 /// </summary>
 public async Task<string> ApresentarAsync(int usuario,DocumentoLegal d){var u=await db.UsuariosAcesso.AsNoTracking().SingleAsync(x=>x.Id==usuario);return Protetor().Protect(JsonSerializer.Serialize(new Apresentacao(usuario,Identidade(u),d.Id,d.Versao,d.Hash,DateTime.UtcNow.AddMinutes(30))));}
 private sealed record Apresentacao(int Usuario,string Identidade,string Documento,string Versao,string Hash,DateTime ExpiraUtc);
 /// <summary>
 /// An unchecked box is rejected before the token is read. Any decode or deserialisation failure
 /// becomes a single "reopen the documents" error.
 /// </summary>
 public async Task RegistrarAsync(int usuario,string token,bool aceitou){if(!Ativo||!aceitou)throw new ArgumentException("Marque expressamente o aceite deste documento.");Apresentacao p;try{p=JsonSerializer.Deserialize<Apresentacao>(Protetor().Unprotect(token))??throw new ArgumentException();}
 catch(Exception ex)when(ex is CryptographicException or JsonException or ArgumentException){throw new ArgumentException("Apresentacao invalida. Reabra os documentos.");}
 // Fails when the catalogue changed after the token was issued, because the version or hash no
 // longer matches a current document.
 var d=Atuais().SingleOrDefault(x=>x.Id==p.Documento&&x.Versao==p.Versao&&x.Hash==p.Hash)??throw new ArgumentException("O documento mudou. Revise novamente antes de aceitar.");
 var u=await db.UsuariosAcesso.AsNoTracking().SingleOrDefaultAsync(x=>x.Id==usuario)??throw new UnauthorizedAccessException();
 if(p.Usuario!=usuario||p.Identidade!=Identidade(u)||p.ExpiraUtc<DateTime.UtcNow)throw new ArgumentException("Apresentacao expirada ou de outro usuario.");
 var id=Chave(usuario,p.Identidade,d);var atual=await db.AceitesDocumentosLegais.AsNoTracking().SingleOrDefaultAsync(x=>x.Id==id);
 // Repeating a valid acceptance returns without writing. An existing row whose seal fails
 // verification raises an error instead.
 if(atual!=null){if(IntegridadeValida(atual))return; throw new InvalidOperationException("Evidencia de aceite inconsistente; revise o historico.");}
 var registro=new AceiteDocumentoLegal{Id=id,UsuarioId=usuario,IdentidadeHash=p.Identidade,Documento=d.Id,Versao=d.Versao,VersaoMaterial=d.VersaoMaterial,HashConteudo=d.Hash,Conteudo=d.Conteudo,Evidencia="CHECKBOX_EXPLICITO_POST_ANTIFORGERY_V1",AceitoUtc=DateTime.UtcNow,Teste=d.Teste};
 // The seal is computed last because Digest covers every other field.
 registro.Selo=Protetor().Protect(Digest(registro));
 db.AceitesDocumentosLegais.Add(registro);
 // If another request inserted the same key first, the local entity is detached and the stored row
 // is re-read. The call succeeds only if that row verifies; otherwise the original exception is
 // rethrown.
 try{await db.SaveChangesAsync();}
 catch(DbUpdateException){db.Entry(registro).State=EntityState.Detached;var gravado=await db.AceitesDocumentosLegais.AsNoTracking().SingleOrDefaultAsync(x=>x.Id==id);if(gravado==null||!IntegridadeValida(gravado))throw;}
}
 /// <summary>
 /// The token count must equal the number of current documents. The transaction makes the nested
 /// RegistrarAsync saves all-or-nothing.
 /// </summary>
 public async Task RegistrarConjuntoAsync(int usuario,IReadOnlyList<string> tokens,bool aceitou){if(!aceitou||tokens.Count!=Atuais().Count)throw new ArgumentException("Confirme expressamente a concordância com os dois documentos.");await using var tx=await db.Database.BeginTransactionAsync();foreach(var token in tokens)await RegistrarAsync(usuario,token,true);await tx.CommitAsync();}
 /// <summary>
 /// The signup path needs no token. It adds any missing acceptances for the current documents and
 /// saves them together.
 /// </summary>
 public async Task RegistrarCadastroInicialAsync(int usuario,bool aceitou){if(!Ativo||!aceitou)throw new ArgumentException("Confirme expressamente a concordância com os Termos de Uso e a Política de Privacidade.");
  var u=await db.UsuariosAcesso.AsNoTracking().SingleOrDefaultAsync(x=>x.Id==usuario)??throw new UnauthorizedAccessException();var id=Identidade(u);
  foreach(var d in Atuais()){var chave=Chave(usuario,id,d);if(!await db.AceitesDocumentosLegais.AnyAsync(x=>x.Id==chave)){var aceite=new AceiteDocumentoLegal{Id=chave,UsuarioId=usuario,IdentidadeHash=id,Documento=d.Id,Versao=d.Versao,VersaoMaterial=d.VersaoMaterial,HashConteudo=d.Hash,Conteudo=d.Conteudo,Evidencia="CHECKBOX_EXPLICITO_CADASTRO_INICIAL_V1",AceitoUtc=DateTime.UtcNow,Teste=d.Teste};aceite.Selo=Protetor().Protect(Digest(aceite));db.AceitesDocumentosLegais.Add(aceite);}}
  await db.SaveChangesAsync();
 }
 /// <summary>
 /// Runs only on Windows and reads the current user's installer entries, trying subkey names in
 /// descending ordinal order. It imports the first entry that has the installer evidence tag, a
 /// parseable time, and versions and hashes matching both current documents, then returns. Entries
 /// that do not match are skipped.
 /// </summary>
 public async Task ImportarAceiteInstaladorAsync(int usuario){if(!OperatingSystem.IsWindows())return;using var raiz=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\GalsaRen\AceitesInstalacao");if(raiz==null)return;foreach(var nome in raiz.GetSubKeyNames().OrderByDescending(x=>x,StringComparer.Ordinal)){using var chave=raiz.OpenSubKey(nome);if(chave?.GetValue("Evidencia") as string!="CHECKBOX_EXPLICITO_INSTALADOR_V1"||!DateTime.TryParse(chave.GetValue("AceitoUtc") as string,null,DateTimeStyles.RoundtripKind,out var aceito))continue;var docs=Atuais();if(docs.Count!=2)continue;var iguais=true;foreach(var d in docs)iguais&=chave.GetValue(d.Id=="TERMOS"?"TermosVersao":"PrivacidadeVersao") as string==d.Versao&&chave.GetValue(d.Id=="TERMOS"?"TermosSha256":"PrivacidadeSha256") as string==d.Hash;if(!iguais)continue;var u=await db.UsuariosAcesso.AsNoTracking().SingleAsync(x=>x.Id==usuario);var identidade=Identidade(u);await using var tx=await db.Database.BeginTransactionAsync();foreach(var d in docs){var id=Chave(usuario,identidade,d);if(!await db.AceitesDocumentosLegais.AnyAsync(x=>x.Id==id)){var aceite=new AceiteDocumentoLegal{Id=id,UsuarioId=usuario,IdentidadeHash=identidade,Documento=d.Id,Versao=d.Versao,VersaoMaterial=d.VersaoMaterial,HashConteudo=d.Hash,Conteudo=d.Conteudo,Evidencia="CHECKBOX_EXPLICITO_INSTALADOR_V1_IMPORTADO",AceitoUtc=aceito.ToUniversalTime(),Teste=d.Teste};aceite.Selo=Protetor().Protect(Digest(aceite));db.AceitesDocumentosLegais.Add(aceite);}}await db.SaveChangesAsync();await tx.CommitAsync();return;}}
 /// <summary>
 /// AceitoUtc is forced to UTC kind and round-trip format, so a value read back without a kind
 /// still produces the same digest. Selo is excluded from the digest it seals.
 /// </summary>
 private static string Digest(AceiteDocumentoLegal a)=>Hash(JsonSerializer.Serialize(new{a.Id,a.UsuarioId,a.IdentidadeHash,a.Documento,a.Versao,a.VersaoMaterial,a.HashConteudo,a.Conteudo,a.Evidencia,AceitoUtc=DateTime.SpecifyKind(a.AceitoUtc,DateTimeKind.Utc).ToString("O"),a.Teste}));
 /// <summary>
 /// A record is valid only if the content hash matches the stored text and the unprotected seal
 /// equals a freshly computed digest. A seal that cannot be unprotected counts as invalid.
 /// </summary>
 public bool IntegridadeValida(AceiteDocumentoLegal a){try{return a.HashConteudo==Hash(a.Conteudo)&&Protetor().Unprotect(a.Selo)==Digest(a);}catch(Exception ex)when(ex is CryptographicException or ArgumentException){return false;}}
 /// <summary>
 /// Filtering on the identity hash as well excludes rows left by an earlier account with the same
 /// numeric Id. Results are ordered oldest first.
 /// </summary>
 public async Task<IReadOnlyList<AceiteDocumentoLegal>> HistoricoAsync(int usuario){var u=await db.UsuariosAcesso.AsNoTracking().SingleAsync(x=>x.Id==usuario);var identidade=Identidade(u);return await db.AceitesDocumentosLegais.AsNoTracking().Where(x=>x.UsuarioId==usuario&&x.IdentidadeHash==identidade).OrderBy(x=>x.AceitoUtc).ToArrayAsync();}}
