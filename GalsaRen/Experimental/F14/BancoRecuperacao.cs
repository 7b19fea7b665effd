/*
 * Resolves the SQLite file behind an AppDbContext and wraps it for recovery work, either as the
 * live database or as a disposable test copy. ConectarOperacional and ConectarFicticio both open
 * the file read-only first and use the F14_AmbienteFicticio marker table to tell a test copy from
 * the live file, refusing the wrong kind. NovoTeste and NovoHomologacaoLinux create a new folder,
 * an empty file, the schema and that marker. An instance then hands out new read-write contexts or
 * connections on its one file, and Comando and Sql build parameterised commands on a caller's
 * connection.
 */
using Microsoft.Data.Sqlite; using Microsoft.EntityFrameworkCore; using GalsaRen.Web.Data;
namespace GalsaRen.Experimental.F14;
internal sealed class BancoRecuperacao
{
 internal string Pasta {get;}
 private readonly string arquivo;
 /// <summary>
 /// Test copies always use the fixed file name inside their folder, which ConectarFicticio checks
 /// for.
 /// </summary>
 private BancoRecuperacao(string p){Pasta=p;arquivo=Path.Combine(p,"f14-ficticio.db");}
 private BancoRecuperacao(string pasta,string caminho){Pasta=pasta;arquivo=caminho;}
 internal static BancoRecuperacao ConectarOperacional(AppDbContext db)
 {
  // A conexão é resolvida pelo provider operacional e validada antes de qualquer comando.
  var b=new SqliteConnectionStringBuilder(db.Database.GetConnectionString()!);
  // Relative paths, in-memory databases and missing files are refused before any path walking.
  if(!Path.IsPathFullyQualified(b.DataSource)||b.Mode==SqliteOpenMode.Memory||!File.Exists(b.DataSource))throw new InvalidOperationException("Banco F14 operacional indisponível.");
  // Every ancestor directory and the file itself must be free of reparse points (symlinks or
  // junctions), so the checked path is the one actually opened.
  var caminho=Path.GetFullPath(b.DataSource);for(var p=new DirectoryInfo(Path.GetDirectoryName(caminho)!);p!=null;p=p.Parent)if((p.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Banco F14 redirecionado.");if((File.GetAttributes(caminho)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Banco F14 redirecionado.");
  var operacional=new BancoRecuperacao(Path.GetDirectoryName(caminho)!,caminho);
  // Read-only with pooling off, so this probe cannot write and its handle closes on dispose.
  using var q=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=caminho,Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString());q.Open();
  // A marker table means the file is a test copy, which must never be treated as the live
  // database.
  using(var c=q.CreateCommand()){c.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='F14_AmbienteFicticio'";if(Convert.ToInt64(c.ExecuteScalar())!=0)throw new InvalidOperationException("Fixture não pode operar como produção.");}
  SchemaF14.ValidarPreparado(q);return operacional;
 }
 internal static BancoRecuperacao ConectarFicticio(AppDbContext db)
 {
  var caminho=Path.GetFullPath(new SqliteConnectionStringBuilder(db.Database.GetConnectionString()!).DataSource);
  var pasta=Path.GetDirectoryName(caminho)!;
  var raiz=Path.GetFullPath("C:\\GalsaRen-Build\\Publicacoes")+Path.DirectorySeparatorChar;
  // Accepts only the fixed file name inside a folder prefixed F14-Ficticio- under the test root.
  // The root comparison ignores case.
  if(!caminho.StartsWith(raiz,StringComparison.OrdinalIgnoreCase)||Path.GetFileName(caminho)!="f14-ficticio.db"||!Path.GetFileName(pasta).StartsWith("F14-Ficticio-",StringComparison.Ordinal))throw new InvalidOperationException("F14 restrita a fixture isolada.");
  for(var p=new DirectoryInfo(pasta);p!=null;p=p.Parent)if((p.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Fixture redirecionada.");
  var b=new BancoRecuperacao(pasta);using var q=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=caminho,Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString());q.Open();using var c=q.CreateCommand();c.CommandText="SELECT Identidade FROM F14_AmbienteFicticio";
  // Requires the exact marker row; a missing or different value is refused.
  if((string?)c.ExecuteScalar()!="F14-TESTE-SEM-DADOS-REAIS")throw new InvalidOperationException("Fixture nao identificada.");return b;
 }
 internal static BancoRecuperacao NovoTeste(bool migrar=true)
 {
  // Walks from the test root up to the drive root, skipping ancestors that do not exist.
  for(var p=new DirectoryInfo("C:\\GalsaRen-Build\\Publicacoes");p!=null;p=p.Parent)if(p.Exists&&(p.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Caminho redirecionado.");
  if(!Directory.Exists("C:\\GalsaRen-Build\\Publicacoes"))throw new InvalidOperationException("Area de testes ausente.");
  // A new GUID folder keeps each test database apart from earlier runs.
  var pasta=Path.Combine("C:\\GalsaRen-Build\\Publicacoes","F14-Ficticio-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(pasta);var b=new BancoRecuperacao(pasta);
  // Contexto opens in ReadWrite mode, which cannot create a file, so an empty file is made here.
  // CreateNew fails if it already exists.
  using (new FileStream(b.arquivo,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { }
  using var c=b.Contexto();c.Database.EnsureCreated();
  c.Database.ExecuteSqlRaw("CREATE TABLE F14_AmbienteFicticio(Identidade TEXT NOT NULL); INSERT INTO F14_AmbienteFicticio VALUES('F14-TESTE-SEM-DADOS-REAIS');");
  // With migrar false, the F14 schema step is skipped and only the base schema and marker exist.
  if(migrar)SchemaF14.Aplicar(b);return b;
 }
 internal static BancoRecuperacao NovoHomologacaoLinux(string raiz)
 {
  // The target must sit under the fixed prefix and must not exist yet, so an existing folder is
  // never reused.
  if(!OperatingSystem.IsLinux())throw new PlatformNotSupportedException();var c=Path.GetFullPath(raiz);if(!c.StartsWith("/var/lib/galsaren-f14-homologacao/",StringComparison.Ordinal)||Directory.Exists(c))throw new InvalidOperationException("Destino de homologação inválido ou existente.");
  // The owner alone may read, write and enter the folder.
  Directory.CreateDirectory(c,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);
  var b=new BancoRecuperacao(c,Path.Combine(c,"f14-ficticio.db"));
  using (new FileStream(Path.Combine(c,"f14-ficticio.db"),FileMode.CreateNew,FileAccess.Write,FileShare.None)) { }
  using var d=b.Contexto();d.Database.EnsureCreated();d.Database.ExecuteSqlRaw("CREATE TABLE F14_AmbienteFicticio(Identidade TEXT NOT NULL); INSERT INTO F14_AmbienteFicticio VALUES('F14-TESTE-SEM-DADOS-REAIS');");SchemaF14.Aplicar(b);return b;
 }
 /// <summary>
 /// Each call returns a new context that the caller must dispose; foreign keys are enforced and
 /// locks are waited on for 10 seconds.
 /// </summary>
 internal AppDbContext Contexto()=>new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(new SqliteConnectionStringBuilder{DataSource=arquivo,Mode=SqliteOpenMode.ReadWrite,Pooling=false,ForeignKeys=true,DefaultTimeout=10}.ToString()).Options);
 internal SqliteConnection Abrir(){var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=arquivo,Mode=SqliteOpenMode.ReadWrite,Pooling=false,ForeignKeys=true,DefaultTimeout=10}.ToString());c.Open();return c;}
 /// <summary>
 /// The caller disposes the command; a null tx runs it outside any transaction.
 /// </summary>
 internal static SqliteCommand Comando(SqliteConnection c,SqliteTransaction? tx,string sql,params(string,object)[] args){var q=c.CreateCommand();q.Transaction=tx;q.CommandText=sql;foreach(var(n,v)in args)q.Parameters.AddWithValue(n,v);return q;}
 internal static void Sql(SqliteConnection c, SqliteTransaction? tx,string sql,params(string,object)[] args){using var q=Comando(c,tx,sql,args);q.ExecuteNonQuery();}
}
internal sealed record ResultadoRecuperacao(bool Concluida,string Mensagem);
