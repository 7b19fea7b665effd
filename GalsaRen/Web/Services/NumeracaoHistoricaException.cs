/*
 * Raised when session numbering cannot proceed; it carries only a message.
 */
using System;

namespace GalsaRen.Web.Services;

public sealed class NumeracaoHistoricaException:Exception
{
    public NumeracaoHistoricaException(string mensagem):base(mensagem){}
}
