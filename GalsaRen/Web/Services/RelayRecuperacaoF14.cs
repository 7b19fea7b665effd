/*
 * Forwards a recovery code, together with the device's identity, to a relay endpoint for e-mail
 * delivery. The relay must share its scheme, host and port with the configured licensing server.
 */
using System.Net;
using System.Net.Http.Json;
using GalsaRen.Contratos;
using GalsaRen.Experimental.F14;
using GalsaRen.Web.Services.Confirmacoes;
using Microsoft.Extensions.Configuration;

namespace GalsaRen.Web.Services;

internal sealed class RelayRecuperacaoF14(IHttpClientFactory clientes,IIdentidadeConfirmacoesCliente identidade,IConfiguration config):IEmailRecuperacao
{
    internal static Uri Endpoint(IConfiguration config)
    {
        // Endpoint fixo, HTTPS e co-localizado com a central autorizada.
        if(!Uri.TryCreate(config["F14:RelayUrl"],UriKind.Absolute,out var u)||u.Scheme!=Uri.UriSchemeHttps||u.IsLoopback||u.UserInfo!=""||u.Query!=""||u.Fragment!=""||u.AbsolutePath!="/api/recuperacao/email")throw new InvalidOperationException("Configure o relay HTTPS F14 autorizado.");
        // GetLeftPart(Authority) compares scheme, host and port, so even another port on the same
        // host is refused.
        if(!Uri.TryCreate(config["Licencas:ServidorUrl"],UriKind.Absolute,out var central)||central.Scheme!=Uri.UriSchemeHttps||central.GetLeftPart(UriPartial.Authority)!=u.GetLeftPart(UriPartial.Authority))throw new InvalidOperationException("Relay F14 deve pertencer à central de licenças configurada.");
        return u;
    }
    public async Task EnviarAsync(string destinatario,string codigo,CancellationToken token)
    {
        // The code must be exactly eight ASCII digits.
        if(codigo.Length!=8||!codigo.All(char.IsAsciiDigit))throw new InvalidOperationException("Código F14 inválido.");
        var acesso=await identidade.ObterAsync(token);using var http=clientes.CreateClient("F14Relay");
        http.Timeout=TimeSpan.FromSeconds(12);
        // Each call sends a fresh OperacaoId. Only 204 No Content counts as delivered, and any
        // other status or an HttpRequestException becomes an IOException.
        try{using var r=await http.PostAsJsonAsync(Endpoint(config),new{OperacaoId=Guid.NewGuid(),Cpf=acesso.Cpf,Chave=acesso.Chave,IdDispositivo=acesso.IdDispositivo,Email=destinatario,Codigo=codigo},token);if(r.StatusCode!=HttpStatusCode.NoContent)throw new IOException("Entrega F14 não confirmada.");}
        catch(HttpRequestException){throw new IOException("Entrega F14 não confirmada.");}
    }
}
