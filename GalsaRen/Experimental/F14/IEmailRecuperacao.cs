/*
 * Contract for sending a recovery code to a recipient, cancellable by token.
 */
namespace GalsaRen.Experimental.F14;
internal interface IEmailRecuperacao
{
    Task EnviarAsync(string destinatario, string codigo, CancellationToken token);
}
