/*
 * Decides whether a SQLite database may receive a restore, and ties the local installation to this
 * computer. The restore check allows data only in fixed access, licence, device and migration
 * tables, those prefixed F14_ and the data-state row that every start writes. It also requires
 * at most one identity row per table and a professional document matching a stored licence or
 * access document. DispositivoService treats the first DispositivosLocais row as the installation
 * identity and compares it with a hash of the operating system's machine identifier.
 */
using GalsaRen.Web.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
namespace GalsaRen.Web.Services;

/// <summary>Contrato do destino: seguro e autêntico sem caixa/histórico de consultório.</summary>
internal static class DestinoRestauracao
{
 internal static bool Preservar(string t)=>t is "UsuariosAcesso" or "LicencasLocais" or "DispositivosLocais" or "CadastrosPendentes" or "__EFMigrationsLock" or "AceitesDocumentosLegais" or "__EFMigrationsHistory" || t.StartsWith("F14_",StringComparison.Ordinal);
 /// <summary>
 /// Keeps only ASCII digits: "123.456.789-09" becomes "12345678909".
 /// </summary>
 internal static string Documento(string s)=>new(s.Where(char.IsAsciiDigit).ToArray());

 internal static bool EstaVazio(SqliteConnection c,SqliteTransaction? tx)
 {
  try{ExigirVazio(c,tx);return true;}catch(BancoDestinoOcupadoException){return false;}
 }

 internal static void ExigirVazio(SqliteConnection c,SqliteTransaction? tx)
 {
  foreach(var t in ValidacaoBackupSqlite.Tabelas(c,tx))
  {
   if(Preservar(t)||t=="Psicologos"||t=="EstadoBackupDados")continue;
   using(var k=ValidacaoBackupSqlite.Comando(c,"SELECT EXISTS(SELECT 1 FROM "+ValidacaoBackupSqlite.Q(t)+" LIMIT 1)",tx))if(Convert.ToInt64(k.ExecuteScalar())!=0)throw new BancoDestinoOcupadoException();
   // A table whose AUTOINCREMENT counter in sqlite_sequence has advanced counts as used, so rows
   // inserted and later deleted still block the restore.
   using var s=ValidacaoBackupSqlite.Comando(c,"SELECT COUNT(*) FROM sqlite_sequence WHERE name=$t AND seq>0",tx);s.Parameters.AddWithValue("$t",t);if(Convert.ToInt64(s.ExecuteScalar())!=0)throw new BancoDestinoOcupadoException();
  }
  // Each identity table may hold zero or one row; a second row means the installation was in use.
  foreach(var t in new[]{"UsuariosAcesso","Psicologos","LicencasLocais","DispositivosLocais","CadastrosPendentes"}){using var k=ValidacaoBackupSqlite.Comando(c,"SELECT COUNT(*) FROM "+ValidacaoBackupSqlite.Q(t),tx);if(Convert.ToInt64(k.ExecuteScalar())>1)throw new BancoDestinoOcupadoException();}
  // The single Psicologos document's digits must equal an 11- or 14-digit CpfCnpj from a licence
  // or access row; e.g. "12.345.678/0001-90" matches "12345678000190". A missing or null document
  // skips this check.
  using var p=ValidacaoBackupSqlite.Comando(c,"SELECT Documento FROM Psicologos",tx);var d=p.ExecuteScalar() as string;if(d!=null){var n=Documento(d);using var l=ValidacaoBackupSqlite.Comando(c,"SELECT CpfCnpj FROM LicencasLocais UNION ALL SELECT CpfCnpj FROM UsuariosAcesso",tx);using var r=l.ExecuteReader();bool ok=false;while(r.Read()){var dl=Documento(r.GetString(0));if((dl.Length==11||dl.Length==14)&&dl==n)ok=true;}if(!ok)throw new BancoDestinoOcupadoException();}
 }
}
public class DispositivoService
{
  private readonly AppDbContext _context;
  private readonly IConfiguration? _config;

  private bool IdentidadeEstrita => _config?.GetValue<bool>("GalsaRen:ExigirIdentidadeDaMaquina") ?? false;

  public DispositivoService(AppDbContext context, IConfiguration? config = null)
  {
      _context = context;
      _config = config;
  }

  public async Task<string> ObterOuCriarIdAsync()
  {
      var reg = await _context.DispositivosLocais.OrderBy(x => x.Id).FirstOrDefaultAsync();
      // Strict mode, or a row that is already V2, answers with the hash computed now. Only a
      // legacy non-V2 row in lenient mode returns the stored value, and that row is not rewritten.
      if (reg != null) return IdentidadeEstrita || reg.IdDispositivo.StartsWith("V2-", StringComparison.Ordinal) ? IdentificadorDaMaquina() : reg.IdDispositivo;

      var id = IdentificadorDaMaquina();

      reg = new Models.DispositivoLocal { IdDispositivo = id, CriadoEm = DateTime.Now };
      _context.DispositivosLocais.Add(reg);
      await _context.SaveChangesAsync();

      return id;
  }

  public async Task<bool> PertenceAEsteComputadorAsync()
  {
      var reg = await _context.DispositivosLocais.OrderBy(x => x.Id).FirstOrDefaultAsync();
      if (reg == null) return false;
      if (!IdentidadeEstrita && !reg.IdDispositivo.StartsWith("V2-", StringComparison.Ordinal)) return true;
      // A V2 or strict-mode row must equal the current machine hash, so a database copied to
      // another computer fails. An unidentifiable machine returns false instead of throwing.
      try { return reg.IdDispositivo == IdentificadorDaMaquina(); } catch (InvalidOperationException) { return false; }
  }

  public async Task ConfirmarVinculoDaMaquinaAsync()
  {
      // In strict mode the first row is overwritten with, or created as, this machine's hash;
      // otherwise nothing changes.
      if (!IdentidadeEstrita) return;
      var id = IdentificadorDaMaquina();
      var reg = await _context.DispositivosLocais.OrderBy(x => x.Id).FirstOrDefaultAsync();
      if (reg is null) _context.DispositivosLocais.Add(new Models.DispositivoLocal { IdDispositivo = id, CriadoEm = DateTime.Now });
      else reg.IdDispositivo = id;
      await _context.SaveChangesAsync();
  }

  // V2 ancora o registro local na identidade atual da máquina, não em um arquivo
  // que pode ser copiado com a base. Legados conhecidos não são regravados.
  private static string IdentificadorDaMaquina()
  {
      string? bruto = null;
      string plataforma;
      if (OperatingSystem.IsWindows())
      {
          plataforma = "windows";
          bruto = Microsoft.Win32.Registry.GetValue(
              @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null
          )?.ToString();
      }
      else if (OperatingSystem.IsMacOS())
      {
          plataforma = "macos";
          using var processo = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
          {
              FileName = "/usr/sbin/ioreg",
              ArgumentList = { "-rd1", "-c", "IOPlatformExpertDevice" },
              RedirectStandardOutput = true,
              UseShellExecute = false,
              CreateNoWindow = true
          });
          var saida = processo?.StandardOutput.ReadToEnd() ?? "";
          processo?.WaitForExit();
          var linha = saida.Split('\n').FirstOrDefault(x => x.Contains("IOPlatformUUID"));
          bruto = linha == null ? null : System.Text.RegularExpressions.Regex.Match(
              linha,
              @"[0-9A-Fa-f]{8}-(?:[0-9A-Fa-f]{4}-){3}[0-9A-Fa-f]{12}"
          ).Value;
      }
      else if (OperatingSystem.IsLinux())
      {
          plataforma = "linux";
          if (System.IO.File.Exists("/etc/machine-id"))
              bruto = System.IO.File.ReadAllText("/etc/machine-id").Trim();
      }
      else throw new InvalidOperationException("Sistema operacional não suportado para ativação.");
      if (string.IsNullOrWhiteSpace(bruto))
          throw new InvalidOperationException("Não foi possível identificar este computador.");

      // Platform name and a fixed prefix are hashed with the raw identifier, giving "V2-" plus 64
      // uppercase hex characters. The raw value is not returned.
      var bytes = System.Text.Encoding.UTF8.GetBytes("GalsaRen/dispositivo/v2|" + plataforma + "|" + bruto);
      return "V2-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
  }
}
