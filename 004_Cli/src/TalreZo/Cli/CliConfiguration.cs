/*
 * Builds the CLI's configuration from a local appsettings.json in the working directory, then the
 * system file at SystemConfigPath, then environment variables, and later sources override keys
 * from earlier ones. Each file is probed by opening and closing it once, so permission errors show
 * up before Build. Missing files are skipped. An unreadable local file is also skipped, but an
 * unreadable system file prints group-permission instructions and exits with code 1.
 */
namespace TalreZo.Cli;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Spectre.Console;

internal static class CliConfiguration
{
    public const string SystemConfigPath = "/etc/talrezo/appsettings.json";

    /// <summary>
    /// Never returns if the system file exists but cannot be read.
    /// </summary>
    public static IConfiguration BuildOrExit()
    {
        var builder = new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory());

        TryAddJsonFile(builder, Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json"), optional: true);
        TryAddSystemConfig(builder);
        builder.AddEnvironmentVariables();
        return builder.Build();
    }

    private static void TryAddSystemConfig(IConfigurationBuilder builder)
    {
        if (!File.Exists(SystemConfigPath)) return;
        try
        {
            // Opening and disposing the stream at once catches a permission failure here instead
            // of later inside Build.
            using (File.OpenRead(SystemConfigPath)) { }
        }
        catch (UnauthorizedAccessException)
        {
            PrintConfigPermissionDeniedAndExit();
        }
        catch (IOException ex) when (IsPermissionDenied(ex))
        {
            PrintConfigPermissionDeniedAndExit();
        }

        // Reached only after a successful probe, because both catch paths exit the process.
        builder.AddJsonFile(SystemConfigPath, optional: true, reloadOnChange: false);
    }

    /// <summary>
    /// With optional false, a missing or unreadable file prints a message and exits with code 1.
    /// BuildOrExit passes true, so both cases just return and leave the builder unchanged.
    /// </summary>
    private static void TryAddJsonFile(IConfigurationBuilder builder, string path, bool optional)
    {
        if (!File.Exists(path))
        {
            if (!optional)
            {
                AnsiConsole.MarkupLine($"[red]Missing config:[/] {Markup.Escape(path)}");
                Environment.Exit(1);
            }
            return;
        }

        try
        {
            using (File.OpenRead(path)) { }
        }
        catch (UnauthorizedAccessException)
        {
            if (!optional)
            {
                AnsiConsole.MarkupLine($"[red]Cannot read config:[/] {Markup.Escape(path)} (permission denied)");
                Environment.Exit(1);
            }
            return;
        }
        catch (IOException ex) when (IsPermissionDenied(ex))
        {
            if (!optional)
            {
                AnsiConsole.MarkupLine($"[red]Cannot read config:[/] {Markup.Escape(path)} (permission denied)");
                Environment.Exit(1);
            }
            return;
        }

        // Rooting the provider at the file's own directory lets AddJsonFile take a bare file name.
        // For example, ./appsettings.json run from /srv/app gives directory /srv/app and name
        // appsettings.json. The fallback covers GetDirectoryName returning null for a root path.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? Directory.GetCurrentDirectory();
        var fileName = Path.GetFileName(path);
        builder.AddJsonFile(
            new PhysicalFileProvider(directory),
            path: fileName,
            optional: optional,
            reloadOnChange: false);
    }

    /// <summary>
    /// Matches on message text only, so an IOException with neither phrase fails the catch filter
    /// and propagates to the caller.
    /// </summary>
    private static bool IsPermissionDenied(IOException ex)
    {
        var msg = ex.Message ?? "";
        return msg.Contains("Permission denied", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("Access to the path", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The printed commands repeat the group name and file path as literals, so keep them in step
    /// with SystemConfigPath.
    /// </summary>
    private static void PrintConfigPermissionDeniedAndExit()
    {
        AnsiConsole.MarkupLine(
            $"[red]Cannot read[/] [bold]{Markup.Escape(SystemConfigPath)}[/] — permission denied.");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine(
            "That file is mode [bold]640[/] and holds DB/API secrets. Your user must be in the [bold]talrezo[/] group (or use sudo).");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("Fix (once):");
        AnsiConsole.MarkupLine("  [grey]sudo groupadd --system talrezo 2>/dev/null || true[/]");
        AnsiConsole.MarkupLine("  [grey]sudo usermod -aG talrezo www-data[/]");
        AnsiConsole.MarkupLine("  [grey]sudo usermod -aG talrezo \"$USER\"[/]");
        AnsiConsole.MarkupLine("  [grey]sudo chgrp talrezo /etc/talrezo/appsettings.json[/]");
        AnsiConsole.MarkupLine("  [grey]sudo chmod 640 /etc/talrezo/appsettings.json[/]");
        AnsiConsole.MarkupLine("  [grey]newgrp talrezo   # or log out/in[/]");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine(
            "Until then: [bold]sudo talrezo xloomostatus[/] (or [bold]sg talrezo -c 'talrezo xloomostatus'[/] after the group exists).");
        Environment.Exit(1);
    }
}
