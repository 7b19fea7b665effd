/*
 * File rules shared by the backup code: no path that passes through a link or reparse point is
 * used, private folders are created for the owner only, and files are published atomically through
 * a temporary file in the same folder.
 */
namespace GalsaRen.Web.Services;

public static class ArquivosBackupPortatil
{
    /// <summary>
    /// Walks the path from the file up to the root and refuses any part that exists as a link or
    /// reparse point.
    /// </summary>
    public static void Conferir(string caminho)
    {
        for (var atual = Path.GetFullPath(caminho); !string.IsNullOrEmpty(atual); atual = Path.GetDirectoryName(atual))
        {
            FileSystemInfo info = Directory.Exists(atual) ? new DirectoryInfo(atual) : new FileInfo(atual);
            if (info.Exists && (info.LinkTarget != null || info.Attributes.HasFlag(FileAttributes.ReparsePoint)))
                throw new IOException("Caminho de backup por link ou ponto de nova análise recusado.");
        }
    }

    /// <summary>
    /// Creates the folder and, outside Windows, leaves it readable only by its owner.
    /// </summary>
    public static void PastaPrivada(string pasta)
    {
        Conferir(pasta);
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(pasta);
        else
        {
            Directory.CreateDirectory(pasta, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.SetUnixFileMode(pasta, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        Conferir(pasta);
    }

    /// <summary>
    /// Writes to a temporary file, flushes it to disk and moves it into place; without
    /// sobrescrever an existing file makes the move fail.
    /// </summary>
    public static void Publicar(string caminho, byte[] conteudo, bool sobrescrever)
    {
        Conferir(caminho);
        var temporario = caminho + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var arquivo = new FileStream(temporario, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                arquivo.Write(conteudo);
                arquivo.Flush(flushToDisk: true);
            }
            File.Move(temporario, caminho, sobrescrever);
        }
        finally
        {
            if (File.Exists(temporario)) File.Delete(temporario);
        }
    }
}
