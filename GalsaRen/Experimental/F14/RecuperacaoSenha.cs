/*
 * Runs password recovery through one SQLite table of challenges, F14_Desafios, with each stage in
 * its own transaction. Solicitar queues a challenge for the single verified account whose e-mail
 * matches, and always gives the same reply. ProcessarEnviosAsync takes queued challenges one at a
 * time, makes an eight-digit code, stores only its hash, and sends the mail with no transaction
 * open. Verificar and Redefinir check the code against the challenge and the live account;
 * Redefinir then saves the new password hash to the user and any linked psychologist profile. Each
 * transaction first passes through the monotonic clock row and, where requests arrive, the hourly
 * rate limits.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Experimental.F14;
internal sealed class RecuperacaoSenha
{
    private readonly BancoRecuperacao banco;
    /// <summary>
    /// HashCodigo(value, context) is the only hash used here, and every digest depends on both the
    /// value and the context string.
    /// </summary>
    private readonly CadastroVerificacaoService primitivas;
    private readonly IEmailRecuperacao email;
    private readonly TimeProvider relogio;
    /// <summary>
    /// Mixed into every digest context and stored on each challenge; Executar rejects rows whose
    /// stored value differs, so changing it voids every outstanding challenge and code.
    /// </summary>
    internal const string Finalidade = "GalsaRen.F14.RECUPERAR_SENHA.v1";
    /// <summary>
    /// Returned whether or not an account exists or a challenge was queued, so the reply reveals
    /// nothing about accounts.
    /// </summary>
    internal const string MensagemSolicitacao = "Se houver uma conta elegível, o código será enviado ao e-mail cadastrado. Confira sua caixa de entrada.";
    internal const string MensagemFalha = "Não foi possível concluir. Confira os dados ou solicite um novo código.";
    private readonly PasswordHasher<UsuarioAcesso> hasher = new();
    public RecuperacaoSenha(BancoRecuperacao banco, CadastroVerificacaoService primitivas, IEmailRecuperacao email, TimeProvider relogio)
    { this.banco = banco; this.primitivas = primitivas; this.email = email; this.relogio = relogio; }

    /// <summary>
    /// The context prefix keeps e-mail, origin and account digests apart, so the same input gives a
    /// different digest for each use.
    /// </summary>
    private string Digest(string valor, string contexto) => primitivas.HashCodigo(valor, Finalidade + ":" + contexto);
    private static string Normalizar(string? s) => (s ?? "").Trim().ToLowerInvariant();
    private static bool EmailElegivel(string? s) => !string.IsNullOrWhiteSpace(s) && s.Length <= 254 && MailAddress.TryCreate(s.Trim(), out var ponto) && string.Equals(ponto.Address, s.Trim(), StringComparison.OrdinalIgnoreCase);
    private string EmailHash(string? s) => Digest(Normalizar(s), "EMAIL");
    /// <summary>
    /// Covers the current SenhaHash, so once the password changes this digest changes and every
    /// challenge made before the change fails its Iguais check.
    /// </summary>
    private string Vinculo(UsuarioAcesso u) => Digest(JsonSerializer.Serialize(new { u.Id, u.NomeUsuario, u.CriadoEm, u.SenhaHash }), "CONTA");
    /// <summary>
    /// Binds the code hash to the challenge id, user, e-mail digest, account digest and
    /// per-challenge salt, so the same eight digits hash differently for every challenge.
    /// </summary>
    private string Contexto(string id, int usuario, string eh, string vinculo, string salt) => Finalidade + "|" + id + "|" + usuario.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + eh + "|" + vinculo + "|" + salt;
    /// <summary>
    /// Compares hex strings as bytes in fixed time; non-hex input yields false instead of throwing.
    /// </summary>
    private static bool Iguais(string a, string b)
    {
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(a),
                Convert.FromHexString(b));
        }
        catch(FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps a single row holding the last time used and refuses a clock earlier than it, so expiry
    /// and rate windows cannot be replayed by moving the clock back. Solicitar and Executar turn
    /// the exception into their neutral reply; in ProcessarEnviosAsync it propagates.
    /// </summary>
    private long Agora(SqliteConnection c, SqliteTransaction tx)
    {
        var agora = relogio.GetUtcNow().UtcTicks;
        using var q = BancoRecuperacao.Comando(c,tx,"SELECT Ultimo FROM F14_Relogio WHERE Id=1");
        var anterior = q.ExecuteScalar();
        if(anterior != null && agora < Convert.ToInt64(anterior)) throw new InvalidOperationException("Referencia temporal recuada.");
        BancoRecuperacao.Sql(c,tx,"INSERT INTO F14_Relogio VALUES(1,$t) ON CONFLICT(Id) DO UPDATE SET Ultimo=$t",("$t",agora));
        return agora;
    }

    /// <summary>
    /// Fixed one-hour window per key. With max 3 and a ten-minute interval: calls at 0 and 10
    /// minutes pass, one at 15 is refused for the interval, and at 61 minutes the window restarts
    /// with Total 0. A refused call writes nothing, so it does not count.
    /// </summary>
    private bool Limite(SqliteConnection c, SqliteTransaction tx, string chave, long agora, int max, long intervalo=0)
    {
        using var q = BancoRecuperacao.Comando(c,tx,"SELECT Inicio,Ultimo,Total FROM F14_Limites WHERE Chave=$c",("$c",chave));
        long inicio=agora,antes=0; int total=0;
        using(var r=q.ExecuteReader()) if(r.Read()){ inicio=r.GetInt64(0); antes=r.GetInt64(1); total=r.GetInt32(2); }
        if(agora-inicio>=TimeSpan.FromHours(1).Ticks){ inicio=agora; total=0; }
        if(total>=max || agora-antes<intervalo) return false;
        BancoRecuperacao.Sql(c,tx,"INSERT INTO F14_Limites VALUES($c,$i,$u,$n) ON CONFLICT(Chave) DO UPDATE SET Inicio=$i,Ultimo=$u,Total=$n",("$c",chave),("$i",inicio),("$u",agora),("$n",total+1));
        return true;
    }

    /// <summary>
    /// Always returns the same message with a fresh Guid; that Guid becomes the challenge id only
    /// when a challenge is queued.
    /// </summary>
    internal SolicitacaoRecuperacao Solicitar(string? endereco,string? origemConfiavel)
    {
        var resposta=new SolicitacaoRecuperacao(Guid.NewGuid(),MensagemSolicitacao);
        if(!EmailElegivel(endereco)||string.IsNullOrWhiteSpace(origemConfiavel)||origemConfiavel.Length>256) return resposta;
        using var db=banco.Contexto(); db.Database.OpenConnection(); var c=(SqliteConnection)db.Database.GetDbConnection(); using var tx=c.BeginTransaction();
        using(db.Database.UseTransaction(tx)) { long agora; try{agora=Agora(c,tx);}catch(InvalidOperationException){return resposta;}
            var normal=Normalizar(endereco); var eh=EmailHash(normal);
            // Single & on purpose: all three counters are charged even when an earlier one
            // refuses. Limits are 10 per hour per origin, 3 per hour per address with 10 minutes
            // between them, and 50 per hour in total.
            if(Limite(c,tx,Digest(origemConfiavel!,"ORIGEM-ENVIO"),agora,10)&Limite(c,tx,eh,agora,3,TimeSpan.FromMinutes(10).Ticks)&Limite(c,tx,"GLOBAL-ENVIO",agora,50))
            {
                // Filtered in memory because normalisation and EmailElegivel are C# methods;
                // Take(2) is enough to tell one match from many.
                var alvos=db.UsuariosAcesso.AsNoTracking().Where(u=>u.EmailVerificado).ToList()
                    .Where(u=>EmailElegivel(u.Email)&&Normalizar(u.Email)==normal).Take(2).ToArray();
                // Zero or several matching accounts queue nothing but return the same reply.
                if(alvos.Length==1){
                    // Older open challenges for the user are invalidated, so only the newest can
                    // be sent or used.
                    var u=alvos[0]; BancoRecuperacao.Sql(c,tx,"UPDATE F14_Desafios SET Estado='Invalidado' WHERE Usuario=$u AND Estado IN ('Fila','Preparado','Ativo')",("$u",u.Id));
                    // Hash stays NULL until the sender makes a code; the ten-minute expiry counts
                    // from the request, including time waiting in the queue.
                    BancoRecuperacao.Sql(c,tx,"INSERT INTO F14_Desafios(Id,Finalidade,Usuario,EmailHash,Vinculo,Salt,Hash,Estado,Expira,Tentativas) VALUES($i,$f,$u,$e,$v,$s,NULL,'Fila',$t,0)",("$i",resposta.Id.ToString("N")),("$f",Finalidade),("$u",u.Id),("$e",eh),("$v",Vinculo(u)),("$s",Convert.ToHexString(RandomNumberGenerator.GetBytes(16))),("$t",agora+TimeSpan.FromMinutes(10).Ticks));
                }
            }
            // Committed even when a limit refused, so the counter updates persist.
            tx.Commit();return resposta;
        }
    }


    /// <summary>Processa a fila de envios. Nunca mantém a transação aberta durante o envio.</summary>
    internal async Task ProcessarEnviosAsync(CancellationToken token=default,Action<string>? falhaTeste=null)
    {
        // Each pass handles at most one queued challenge; the loop ends when the queue is empty.
        while(true)
        {
            token.ThrowIfCancellationRequested();
            string? id=null,endereco=null,codigo=null;
            using(var db=banco.Contexto())
            {
                db.Database.OpenConnection();var c=(SqliteConnection)db.Database.GetDbConnection();using var tx=c.BeginTransaction();
                using(db.Database.UseTransaction(tx)){var agora=Agora(c,tx);
                    // A challenge left in Preparado for two minutes, for example when an earlier
                    // run stopped between preparing and confirming, moves to Incerto and is not
                    // picked up again by this loop.
                    BancoRecuperacao.Sql(c,tx,"UPDATE F14_Desafios SET Estado='Incerto',AtualizadoEm=$a WHERE Estado='Preparado' AND (PreparadoEm IS NULL OR PreparadoEm<=$limite)",("$a",agora),("$limite",agora-TimeSpan.FromMinutes(2).Ticks));
                    using var q=BancoRecuperacao.Comando(c,tx,"SELECT Id,Usuario,EmailHash,Vinculo,Salt,Expira FROM F14_Desafios WHERE Estado='Fila' ORDER BY rowid LIMIT 1");
                    string k="",v="",s=""; int usuario=0;long expira=0;
                    using(var r=q.ExecuteReader()) if(r.Read()){id=r.GetString(0);usuario=r.GetInt32(1);k=r.GetString(2);v=r.GetString(3);s=r.GetString(4);expira=r.GetInt64(5);}
                    if(id==null){tx.Commit();break;}
                    var u=db.UsuariosAcesso.Find(usuario);
                    // The account is checked again at send time; a changed e-mail, lost
                    // verification, changed password or expiry invalidates the challenge instead
                    // of sending.
                    if(u==null||!u.EmailVerificado||!EmailElegivel(u.Email)||!Iguais(k,EmailHash(u.Email))||!Iguais(v,Vinculo(u))||agora>=expira){BancoRecuperacao.Sql(c,tx,"UPDATE F14_Desafios SET Estado='Invalidado',AtualizadoEm=$a WHERE Id=$i",("$i",id),("$a",agora));tx.Commit();continue;}
                    // Uniform over 0 to 99,999,999 and zero-padded, so 42 becomes "00000042"; only
                    // its hash is stored.
                    codigo=RandomNumberGenerator.GetInt32(0,100000000).ToString("D8",CultureInfo.InvariantCulture);endereco=u.Email.Trim();
                    var hash=primitivas.HashCodigo(codigo,Contexto(id,usuario,k,v,s));
                    // Committed as Preparado before sending, so a crash during delivery leaves a
                    // row that the two-minute sweep will catch.
                    BancoRecuperacao.Sql(c,tx,"UPDATE F14_Desafios SET Hash=$h,Estado='Preparado',PreparadoEm=$a,AtualizadoEm=$a,Envios=Envios+1 WHERE Id=$i",("$h",hash),("$i",id),("$a",agora));
                    tx.Commit();
                }
            }
            falhaTeste?.Invoke("apos-preparo");
            // Cancellation before sending returns the challenge to the queue and undoes the Envios
            // increment; the Preparado condition leaves it alone if the sweep already moved it.
            if(token.IsCancellationRequested){using var db=banco.Abrir();using var tx=db.BeginTransaction();BancoRecuperacao.Sql(db,tx,"UPDATE F14_Desafios SET Estado='Fila',Hash=NULL,PreparadoEm=NULL,Envios=Envios-1 WHERE Id=$i AND Estado='Preparado'",("$i",id!));tx.Commit();token.ThrowIfCancellationRequested();}
            // Delivery is bounded to 15 seconds, and WaitAsync ends the wait even if the sender
            // ignores the token. Input-type errors mark the challenge Falhou; transport errors and
            // timeouts mark it Incerto because the mail may have arrived. Other exceptions
            // propagate and leave it to the sweep.
            var estado="Ativo"; using(var limite=CancellationTokenSource.CreateLinkedTokenSource(token)){limite.CancelAfter(TimeSpan.FromSeconds(15));try{await email.EnviarAsync(endereco!,codigo!,limite.Token).WaitAsync(limite.Token);}
            catch(Exception ex) when(ex is InvalidOperationException or FormatException or ArgumentException){estado="Falhou";}
            catch(Exception ex) when(ex is IOException or SmtpException or OperationCanceledException or HttpRequestException) {estado="Incerto";}
            falhaTeste?.Invoke("apos-entrega");
            using(var db=banco.Abrir())
            using(var tx=db.BeginTransaction())
            {
            // Written only while still Preparado, so an outcome never overwrites a state the sweep
            // has already set.
            BancoRecuperacao.Sql(db,tx,"UPDATE F14_Desafios SET Estado=$s WHERE Id=$i AND Estado='Preparado'",("$s",estado),("$i",id!));
            falhaTeste?.Invoke("antes-confirmar");
            tx.Commit();
            }
            falhaTeste?.Invoke("apos-confirmar");
            }
            id=null;
        }
    }

    /// <summary>
    /// Prefers the digits of CpfCnpj and falls back to those of NomeUsuario; two valid but
    /// different documents throw, and no valid document yields "".
    /// </summary>
    private static string DocumentoConta(UsuarioAcesso u)
    {
        static string Digitos(string valor)=>new(valor.Where(char.IsAsciiDigit).ToArray());
        var documento=Digitos(u.CpfCnpj);
        var usuario=Digitos(u.NomeUsuario);
        if(DocumentoFiscalValidador.Valido(documento))
        {
            if(DocumentoFiscalValidador.Valido(usuario)&&documento!=usuario) throw new InvalidOperationException("Identidade divergente.");
            return documento;
        }
        if(!DocumentoFiscalValidador.Valido(usuario)) return "";
        return usuario;
    }

    /// <summary>
    /// Finds the profile by document. It returns null when there are no profiles, or when no
    /// profile matches and none shares the e-mail. Any ambiguity or conflict throws, and Executar
    /// turns that into failure with no password change.
    /// </summary>
    private static Psicologo? PerfilVinculado(AppDbContext db,UsuarioAcesso usuario)
    {
        var psicologos=db.Psicologos.ToList();
        if(psicologos.Count==0) return null;
        var usuarios=db.UsuariosAcesso.ToList();
        // An explicit but invalid CpfCnpj fails here instead of falling back to NomeUsuario.
        if(!string.IsNullOrWhiteSpace(usuario.CpfCnpj)&&!DocumentoFiscalValidador.Valido(new string(usuario.CpfCnpj.Where(char.IsAsciiDigit).ToArray()))) throw new InvalidOperationException("Documento explícito inválido.");
        var documento=DocumentoConta(usuario);
        // Without an account document, the link is accepted only with exactly one account and one
        // local licence, and the licence document is then used. Otherwise the document must belong
        // to exactly one account.
        if(documento.Length==0)
        {
            var licencas=db.LicencasLocais.ToList();
            if(usuarios.Count!=1||licencas.Count!=1) throw new InvalidOperationException("Vínculo legado não comprovado.");
            documento=new string(licencas[0].CpfCnpj.Where(char.IsAsciiDigit).ToArray());
            if(!DocumentoFiscalValidador.Valido(documento)) throw new InvalidOperationException("Documento legado inválido.");
        }
        else if(usuarios.Count(u=>DocumentoConta(u)==documento)!=1)
            throw new InvalidOperationException("Documento de conta ambíguo.");
        var compativeis=psicologos.Where(p=>new string(p.Documento.Where(char.IsAsciiDigit).ToArray())==documento).ToArray();
        if(compativeis.Length>1) throw new InvalidOperationException("Perfil ambíguo.");
        if(compativeis.Length==0)
        {
            // A profile with the same e-mail but another document counts as a conflict, not as no
            // profile.
            return psicologos.Any(p=>Normalizar(p.Email)==Normalizar(usuario.Email))
                ? throw new InvalidOperationException("Email não comprova vínculo.")
                : null;
        }
        if(Normalizar(compativeis[0].Email)!=Normalizar(usuario.Email)) throw new InvalidOperationException("Cadastro divergente.");
        return compativeis[0];
    }
    /// <summary>
    /// Changes no state on success, so the same code can still be used with Redefinir; failures
    /// count toward the five attempts.
    /// </summary>
    internal ResultadoRecuperacao Verificar(Guid id,string? endereco,string? codigo,string? origemConfiavel)
        => Executar(id,endereco,codigo,"",origemConfiavel,null,true);

    internal ResultadoRecuperacao Redefinir(Guid id,string? endereco,string? codigo,string? novaSenha,string? origemConfiavel,Action<string>? falhaTeste=null)
        => Executar(id,endereco,codigo,novaSenha,origemConfiavel,falhaTeste,false);

    private ResultadoRecuperacao Executar(Guid id,string? endereco,string? codigo,string? novaSenha,string? origemConfiavel,Action<string>? falhaTeste,bool apenasVerificar)
    {
        var falha=new ResultadoRecuperacao(false,MensagemFalha);
        // The length rule of 8 to 256 characters for the new password applies only when
        // redefining.
        if(id==Guid.Empty||!EmailElegivel(endereco)||string.IsNullOrWhiteSpace(origemConfiavel)||origemConfiavel.Length>256||(!apenasVerificar&&(string.IsNullOrWhiteSpace(novaSenha)||novaSenha!.Length<8||novaSenha.Length>256))) return falha;
        using var db=banco.Contexto(); db.Database.OpenConnection(); var c=(SqliteConnection)db.Database.GetDbConnection(); using var tx=c.BeginTransaction(); using var eftx=db.Database.UseTransaction(tx);
        long agora; try{agora=Agora(c,tx);}catch(InvalidOperationException){return falha;}
        // Committed on refusal, so the counter increment persists.
        if(!Limite(c,tx,Digest(origemConfiavel,"ORIGEM-VALIDACAO"),agora,30))
        {
            tx.Commit();
            return falha;
        }
        int usuario=0,tentativas=0;string fin="",eh="",v="",salt="",hash="",estado="";long expira=0;
        // A missing row leaves fin empty, which then fails the Finalidade check.
        using(var q=BancoRecuperacao.Comando(c,tx,"SELECT Finalidade,Usuario,EmailHash,Vinculo,Salt,Hash,Estado,Expira,Tentativas FROM F14_Desafios WHERE Id=$i",("$i",id.ToString("N"))))
        using(var r=q.ExecuteReader()) if(r.Read()){fin=r.GetString(0);usuario=r.GetInt32(1);eh=r.GetString(2);v=r.GetString(3);salt=r.GetString(4);hash=r.IsDBNull(5)?"":r.GetString(5);estado=r.GetString(6);expira=r.GetInt64(7);tentativas=r.GetInt32(8);}
        // Only Ativo challenges pass, so Falhou, Incerto, Consumido and Invalidado ones are
        // rejected, as is any challenge after five failed attempts.
        if(fin!=Finalidade||estado!="Ativo"||agora>=expira||tentativas>=5)
        {
            tx.Commit();
            return falha;
        }
        var u=db.UsuariosAcesso.Find(usuario);var ok=codigo is{Length:8} codigo8 && codigo8.All(char.IsAsciiDigit)&&Iguais(hash,primitivas.HashCodigo(codigo8,Contexto(id.ToString("N"),usuario,eh,v,salt)));
        // The typed address must match both the stored digest and the account's current e-mail.
        // Any mismatch adds an attempt and commits it, so five wrong codes retire the challenge.
        if(u==null||!u.EmailVerificado||!EmailElegivel(u.Email)||!Iguais(eh,EmailHash(endereco))||!Iguais(eh,EmailHash(u.Email))||!Iguais(v,Vinculo(u))||!ok){BancoRecuperacao.Sql(c,tx,"UPDATE F14_Desafios SET Tentativas=Tentativas+1 WHERE Id=$i",("$i",id.ToString("N")));tx.Commit();return falha;}
        if(apenasVerificar)
        {
            tx.Commit();
            return new ResultadoRecuperacao(true,"Código verificado.");
        }
        Psicologo? perfil;
        // Committed without touching the password, so the clock and limit updates persist but no
        // attempt is counted.
        try{perfil=PerfilVinculado(db,u);}catch(InvalidOperationException){tx.Commit();return falha;}
        falhaTeste?.Invoke("antes-senha");
        // The profile gets the same hash string, and SaveChanges runs inside the shared
        // transaction, so the password and the challenge states commit together.
        u.SenhaHash=hasher.HashPassword(u,novaSenha!);if(perfil!=null)perfil.SenhaHash=u.SenhaHash;db.SaveChanges();
        falhaTeste?.Invoke("apos-senha");
        BancoRecuperacao.Sql(c,tx,"UPDATE F14_Desafios SET Estado='Consumido' WHERE Id=$i",("$i",id.ToString("N")));
        // Other open challenges for the user are closed, and the credential revision starts at 1
        // or goes up by one.
        BancoRecuperacao.Sql(c,tx,"UPDATE F14_Desafios SET Estado='Invalidado' WHERE Usuario=$u AND Id<>$i AND Estado IN ('Fila','Preparado','Ativo')",("$u",u.Id),("$i",id.ToString("N")));
        BancoRecuperacao.Sql(c,tx,"INSERT INTO F14_Credenciais VALUES($u,1) ON CONFLICT(Usuario) DO UPDATE SET Revisao=Revisao+1",("$u",u.Id));
        falhaTeste?.Invoke("antes-commit");
        tx.Commit();
        falhaTeste?.Invoke("apos-commit");
        return new ResultadoRecuperacao(true,"Senha redefinida. Entre novamente com sua nova senha.");
    }
}
