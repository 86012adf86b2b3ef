namespace FanTray.Service;

/// <summary>Paths canônicos de dados do produto. Todo consumidor em processo separado DEVE usar estes helpers.</summary>
public static class ServicePaths
{
    /// <summary>Raiz comum a todos os processos: C:\ProgramData\FanTray.</summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FanTray");

    /// <summary>Config do modo real ou da simulação, cada um em arquivo próprio.</summary>
    public static string ConfigFile(bool simulated) =>
        Path.Combine(DataDirectory, simulated ? "config.simulated.json" : "config.json");

    /// <summary>Simulação genérica: arquivo dedicado, nunca o config de telemetria do usuário.</summary>
    public static string GenericSimulatedConfigFile => Path.Combine(DataDirectory, "config.simulated-generic.json");

    /// <summary>Logs do serviço e da simulação no mesmo diretório e no mesmo formato rolante.</summary>
    public static string LogDirectory { get; } = Path.Combine(DataDirectory, "logs");
}
