/*
 * Registers the backup services with TryAdd, so registrations made earlier, such as a different
 * executor, take precedence over these defaults. The periodic hosted loop is added only when
 * periodico is true.
 */
using GalsaRen.Web.Middleware;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalsaRen.Web.Services;

public static class RegistroBackupEncerramento
{
    public static IServiceCollection AdicionarBackupEncerramento(this IServiceCollection services, bool periodico = true)
    {
        services.TryAddSingleton<CoordenadorRestauracao>();
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<IExecutorBackupEncerramento, BackupEncerramentoPendente>();
        services.TryAddSingleton<ServicoBackupEncerramento>();
        if (periodico) services.AddHostedService<BackupEnquantoAberto>();
        return services;
    }
}
