/*
 * Thrown when a backup belongs to another holder than this installation's; the callers show their
 * own message.
 */
namespace GalsaRen.Web.Services;

public sealed class BackupTitularDivergenteException : Exception
{
    public BackupTitularDivergenteException() : base("O backup pertence a outro titular.") { }
}
