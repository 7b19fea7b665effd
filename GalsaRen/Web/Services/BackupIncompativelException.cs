/*
 * Defines the exception thrown when a backup file is rejected; its fixed message tells the user
 * nothing was restored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using GalsaRen.Web.Data;

namespace GalsaRen.Web.Services;

public sealed class BackupIncompativelException : Exception
{
    public BackupIncompativelException() : base("O arquivo não é um backup Eu, Psi compatível, íntegro e completo. Nenhum dado foi restaurado.") { }
}
