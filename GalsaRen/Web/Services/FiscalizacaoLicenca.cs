/*
 * Enforces the stored license in the background. A source reads the local license, its signed
 * offline proof and this machine's device id, and revalidates online when asked or when the proof
 * can't be read. The enforcer keeps the latest reading and a clock that never runs backwards,
 * derives the execution state from both, and blocks and drains operations when the proof doesn't
 * authorize use. A hosted worker runs checks every 15 seconds and, in desktop mode, stops the
 * application when a once-authorized session must end.
 */
using GalsaRen.Web.Data;
using GalsaRen.Web.Middleware;
using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Services;

public sealed record ConsultaFiscalizacao(GalsaRen.Web.Models.LicencaLocal? Licenca,GalsaRen.Contratos.ConteudoLicencaOffline? Prova,string Dispositivo);

public sealed class FonteFiscalizacaoLicenca(IServiceScopeFactory scopes):IFonteFiscalizacaoLicenca
{
    public async Task<ConsultaFiscalizacao> ConsultarAsync(bool revalidar,CancellationToken t)
    {
        using IServiceScope s=scopes.CreateScope();
        AppDbContext db=s.ServiceProvider.GetRequiredService<AppDbContext>();
        LicencaService servico=s.ServiceProvider.GetRequiredService<LicencaService>();
        // Without a stored license nothing else is read, and an empty result with no device id is
        // returned.
        var l=await servico.ObterAsync();if(l==null)return new(null,null,"");
        var pins=s.ServiceProvider.GetRequiredService<IConfiguration>().GetSection("Licencas:ChavesPublicas").Get<Dictionary<string,string>>()??new Dictionary<string,string>();
        var c=GalsaRen.Contratos.LicencaOfflineDigital.Ler(l.Assinatura,pins);
        // Online validation may rewrite the stored license, so the newest row by Id is reloaded
        // untracked and its proof is parsed again. FirstAsync throws if the table is empty.
        if(revalidar||c==null){await servico.ValidarNoServidorAsync(l.CpfCnpj,l.Chave);l=await db.LicencasLocais.AsNoTracking().OrderByDescending(x=>x.Id).FirstAsync(t);c=GalsaRen.Contratos.LicencaOfflineDigital.Ler(l.Assinatura,pins);}
        var dispositivo=s.ServiceProvider.GetRequiredService<DispositivoService>();
        // An installation that doesn't belong to this computer gets an empty device id, and that
        // empty id is what PodeUsar receives.
        string id=await dispositivo.PertenceAEsteComputadorAsync()?await dispositivo.ObterOuCriarIdAsync():"";
        return new(l,c,id);
    }
}

public sealed record EstadoExecucaoLicenca(bool Bloqueado,bool SemLicenca,string Motivo,DateTimeOffset? AgoraUtc,DateTime? Vencimento,AvisoVencimentoLicenca? Aviso,bool EncerrarSessao);

public sealed class FiscalizacaoLicenca(IFonteFiscalizacaoLicenca fonte,CoordenadorRestauracao operacoes,TimeProvider tempo,IConfiguration config,IHostApplicationLifetime vida)
{
    private readonly SemaphoreSlim verificar=new(1,1);readonly object sync=new();
    private ConsultaFiscalizacao? ultima;private DateTimeOffset? referencia;private long marco;private long? tentativa;
    private bool bloqueado,encerrado,teveLicenca,esteveAutorizado;

    // Verdadeiro apenas para instalacao desktop estavel
    public bool Desktop=>config.GetValue<bool>("GalsaRen:ModoDesktop")&&config.GetValue<bool>("GalsaRen:InicializacaoEstavel");
    /// <summary>
    /// Trusted now is the anchored reference plus monotonic time since marco, or the wall clock if
    /// that is later. Anchored at 10:00, with the system clock set back an hour five minutes later,
    /// this still returns 10:05. It is null until a proof has been seen.
    /// </summary>
    private DateTimeOffset? Agora()
    {if(referencia==null)return null;DateTimeOffset c=referencia.Value+tempo.GetElapsedTime(marco,tempo.GetTimestamp());DateTimeOffset u=tempo.GetUtcNow();return u>c?u:c;}
    public EstadoExecucaoLicenca Estado()
    {
        lock(sync){
            var l=ultima?.Licenca;DateTimeOffset? a=Agora();var c=ultima?.Prova;
            bool ok=l!=null&&c!=null&&a!=null&&GalsaRen.Contratos.LicencaOfflineDigital.PodeUsar(c,l.CpfCnpj,l.Chave,ultima!.Dispositivo,l.Tipo,l.Situacao,l.ValidoAte,a.Value);
            string motivo=l==null?teveLicenca?"A licença precisa ser recuperada e revalidada.":"Ative uma licença para começar.":c==null?"É necessária validação confiável da licença.":!ok?(c.ValidadeUtc is {}v1&&a is {}v2&&v1<=v2?"A licença venceu. A sessão será encerrada; dados confirmados foram preservados.":"A validação da licença não autoriza continuar. Revalide antes de usar."):"";
            // The warning date is shifted by the gap between local ValidoAte and the proof's
            // ValidadeUtc. If ValidoAte is 10 days later, hb is now plus 10 days.
            DateTime? hb=a?.UtcDateTime;if(a is {}a1&&c?.ValidadeUtc is {}v&&l?.ValidoAte is {}va)hb=a1.UtcDateTime+(va-v.UtcDateTime);
            // Ending the session is requested only after an earlier check authorized use. An
            // install that was never licensed just gets the activation message.
            return new(bloqueado||!ok,l==null&&!teveLicenca,motivo,a,l?.ValidoAte,l!=null&&hb!=null?AvisoVencimentoLicenca.Calcular(l,hb.Value):null,(bloqueado||!ok)&&esteveAutorizado);}
    }
    public async Task VerificarAsync(CancellationToken t=default,bool forcar=false)
    {
        await verificar.WaitAsync(t);
        try{
        // Online revalidation runs on the first call, when forced, or 15 minutes after the last
        // attempt. The attempt is stamped before the call, so failed attempts also wait.
        bool forcarAgora=forcar||tentativa==null||tempo.GetElapsedTime(tentativa.Value,tempo.GetTimestamp())>=TimeSpan.FromMinutes(15);if(forcarAgora)tentativa=tempo.GetTimestamp();
        var c=await fonte.ConsultarAsync(forcarAgora,t);
        lock(sync){var antes=Agora();ultima=c;if(c.Licenca!=null)teveLicenca=true;
            // The clock is re-anchored to the latest of wall clock, proof issuance and previous
            // trusted now, so it never moves backwards.
            if(c.Prova is {}p){var u=tempo.GetUtcNow();if(p.EmitidoEmUtc>u)u=p.EmitidoEmUtc;if(antes is {}a&&a>u)u=a;referencia=u;marco=tempo.GetTimestamp();}}
        lock(sync){if(ultima.Licenca is {}l){var p=ultima.Prova;var agora=Agora();bool ok=p!=null&&agora!=null&&GalsaRen.Contratos.LicencaOfflineDigital.PodeUsar(p,l.CpfCnpj,l.Chave,ultima.Dispositivo,l.Tipo,l.Situacao,l.ValidoAte,agora.Value);
        if(ok)esteveAutorizado=true;
        // A failed check blocks and drains at once, and the block lifts only if the coordinator
        // reopens. With no stored license the block state is left unchanged.
        if(!ok){bloqueado=true;operacoes.BloquearEDrenar();return;}if(bloqueado&&operacoes.ReabrirAposValidacao())bloqueado=false;}}
        }finally{verificar.Release();}
    }
    public async Task EncerrarDesktopAsync(CancellationToken t=default)
    {
        if(!Desktop||!Estado().EncerrarSessao)return;
        // New work may start between draining and sealing, so this repeats until sealing succeeds.
        do{await operacoes.BloquearEDrenar().WaitAsync(t);}while(!operacoes.SelarSeDrenado());
        // File and SQLite errors in the final check are ignored, so shutdown depends only on the
        // resulting state.
        try{await VerificarAsync(t,true);}catch(IOException){}catch(Microsoft.Data.Sqlite.SqliteException){}
        // The encerrado flag limits this to a single StopApplication call.
        if(Estado().Bloqueado&&!encerrado){encerrado=true;vida.StopApplication();}
    }
    /// <summary>
    /// Installs that never had a license are not blocked here.
    /// </summary>
    public void BloquearSeNecessario(){var e=Estado();if(!e.SemLicenca&&e.Bloqueado)lock(sync)bloqueado=true;if(!e.SemLicenca&&e.Bloqueado)operacoes.BloquearEDrenar();}
}

public sealed class FiscalizacaoLicencaWorker(FiscalizacaoLicenca fiscal,ILogger<FiscalizacaoLicencaWorker> log,TimeProvider tempo):BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken t)
    {
        while(!t.IsCancellationRequested)
        {
            try{await fiscal.VerificarAsync(t);fiscal.BloquearSeNecessario();}
            catch(OperationCanceledException)when(t.IsCancellationRequested){break;}
            catch(Exception ex){fiscal.BloquearSeNecessario();log.LogWarning("Fiscalizacao aguardando recuperacao: {Tipo}",ex.GetType().Name);}
            // A desktop session that must end gets an extra 15-second wait before shutdown.
            if(fiscal.Desktop&&fiscal.Estado().EncerrarSessao){try{await Task.Delay(TimeSpan.FromSeconds(15),tempo,t);await fiscal.EncerrarDesktopAsync(t);}catch(OperationCanceledException)when(t.IsCancellationRequested){break;}}
            await Task.Delay(TimeSpan.FromSeconds(15),tempo,t);
        }
    }
}
