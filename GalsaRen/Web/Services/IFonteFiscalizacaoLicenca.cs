/*
 * Licence check contract that returns a ConsultaFiscalizacao and takes a revalidar flag on each
 * call.
 */

namespace GalsaRen.Web.Services;
public interface IFonteFiscalizacaoLicenca
{
    Task<ConsultaFiscalizacao> ConsultarAsync(bool revalidar, CancellationToken t);
}
