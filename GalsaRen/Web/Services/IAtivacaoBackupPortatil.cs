/*
 * Contract for awaiting activation of the portable backup, cancellable by token.
 */
namespace GalsaRen.Web.Services;
public interface IAtivacaoBackupPortatil
{
    Task AguardarAtivacao(CancellationToken token);
}
