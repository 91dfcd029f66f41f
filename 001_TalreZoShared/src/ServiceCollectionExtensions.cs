/*
 * Registers the storage and services behind IP lists, port rules, lockdown modes, traffic
 * monitoring and host scanning, then prepares the database at startup. AddTalreZoCore binds
 * options and wires the services. EnsureTalreZoDatabaseAsync must run after the container is
 * built: it brings the schema up to date, adds two tables by raw SQL, and seeds settings from
 * configuration. Settings stored in the database take precedence, because configuration fills only
 * keys that are still blank.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Data;
using TalreZo.Shared.Options;
using TalreZo.Shared.Services;
using TalreZo.Shared.Services.Firewall;
using TalreZo.Shared.Security;
using TalreZo.Shared.Services.Feeds;
using TalreZo.Shared.Services.HostScan;

namespace TalreZo.Shared;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// IP filter, firewall rules, paranoid mode, traffic monitor and host scan services backed by MySQL.
    /// </summary>
    public static IServiceCollection AddTalreZoCore(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<TalreZoOptions>(configuration.GetSection(TalreZoOptions.SectionName));
        // PostConfigure runs after the section binding above. A connection string under
        // ConnectionStrings:TalreZo therefore overrides the bound value, with
        // TalreZo:ConnectionString as the fallback. If both are blank, the value bound from the
        // section is kept.
        services.PostConfigure<TalreZoOptions>(opts =>
        {
            var cs = configuration.GetConnectionString("TalreZo") ??
                     configuration["TalreZo:ConnectionString"];
            if (!string.IsNullOrWhiteSpace(cs))
                opts.ConnectionString = cs;
        });

        // The options are read from the provider each time a context is configured. Both the
        // context and its options are scoped, so each scope gets its own context.
        services.AddDbContext<TalreZoDbContext>((sp, db) =>
        {
            var opts = sp.GetRequiredService<IOptions<TalreZoOptions>>().Value;
            var csRaw = opts.ConnectionString;
            // The server version is fixed rather than detected, so no connection is opened just to
            // configure the context.
            var version = new MySqlServerVersion(new Version(8, 0, 36));
            db.UseMySql(csRaw, version, my =>
            {
                my.EnableStringComparisonTranslations();
                my.MigrationsAssembly(typeof(TalreZoDbContext).Assembly.FullName);
            });
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        // Typed clients are created per resolution. CentralTalreZoClient depends on the scoped
        // ISettingsService, so it should be resolved from a scope.
        services.AddHttpClient<ICentralTalreZoClient, CentralTalreZoClient>();
        services.AddHttpClient<ISecChainRuntimeClient, SecChainRuntimeClient>();
        services.AddHttpClient<IGarneTraAuthClient, GarneTraAuthClient>();
        services.AddHttpClient<IGarneTraOwnerClient, GarneTraOwnerClient>();
        // The three-minute timeout applies only to the feed sync client. The other typed clients
        // keep the default timeout.
        services.AddHttpClient<IPublicFeedSyncService, PublicFeedSyncService>(c =>
        {
            c.Timeout = TimeSpan.FromMinutes(3);
        });
        services.AddHttpClient("PackageUpdateService");
        services.AddSingleton<INodeIdentityService, NodeIdentityService>();

        // Singletons are shared by all scopes, while scoped services live as long as one scope or
        // request.
        services.AddSingleton<IProtectedIpRanges, ProtectedIpRanges>();
        services.AddScoped<IIpEntryService, IpEntryService>();
        services.AddScoped<IPortRuleService, PortRuleService>();
        services.AddScoped<IParanoidModeService, ParanoidModeService>();
        services.AddScoped<ITrafficMonitorService, TrafficMonitorService>();
        services.AddScoped<IDashboardMetricsService, DashboardMetricsService>();
        services.AddScoped<IAuditService, AuditService>();
        services.AddScoped<ISettingsService, SettingsService>();
        services.AddScoped<IPackageUpdateService, PackageUpdateService>();

        services.AddSingleton<IFirewallEngine, FirewallEngine>();
        services.AddScoped<IFirewallApplyService, FirewallApplyService>();

        services.AddSingleton<IHostScanStateStore, HostScanStateStore>();
        services.AddSingleton<IHostScanIgnore, HostScanIgnore>();
        services.AddSingleton<IHostScanSignatures, HostScanSignatures>();
        services.AddSingleton<IHostScanEngine, HostScanEngine>();
        services.AddSingleton<IHostScanQuarantine, HostScanQuarantine>();
        // This named client gets a 60-second timeout; the "PackageUpdateService" client above
        // keeps the default.
        services.AddHttpClient(HostScanDefinitionSync.HttpClientName, c => { c.Timeout = TimeSpan.FromSeconds(60); });
        services.AddSingleton<IHostScanDefinitionSync, HostScanDefinitionSync>();
        services.AddSingleton<IHostScanService, HostScanService>();

        return services;
    }

    /// <summary>Apply EF Core migrations on startup. Falls back to EnsureCreated when no migrations are pending (fresh DB).</summary>
    public static async Task EnsureTalreZoDatabaseAsync(this IServiceProvider sp, CancellationToken ct = default)
    {
        // A scope is needed because the database context and ISettingsService are scoped and
        // cannot come from the root provider.
        await using var scope = sp.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<TalreZoDbContext>();
        // When migrations are pending they are applied. Otherwise EnsureCreated builds the schema
        // from the model; a database that exists but holds no tables yet (created by the
        // installer) gets the model's tables too.
        var pending = (await db.Database.GetPendingMigrationsAsync(ct)).ToList();
        if (pending.Count > 0)
            await db.Database.MigrateAsync(ct);
        else if (!await db.Database.EnsureCreatedAsync(ct))
        {
            var creator = db.GetService<IRelationalDatabaseCreator>();
            if (!await creator.HasTablesAsync(ct))
                await creator.CreateTablesAsync(ct);
        }

        // This runs on every startup whichever branch ran above, so these two tables exist even
        // when the model or migrations lack them.
        await EnsureExtendedSchemaAsync(db, ct);

        await SyncOwnerBindingFromConfigAsync(scope.ServiceProvider, ct);
    }

    private static async Task EnsureExtendedSchemaAsync(TalreZoDbContext db, CancellationToken ct)
    {
        // IF NOT EXISTS makes repeated runs harmless. It also means an existing table is never
        // altered to match changes in this DDL.
        await db.Database.ExecuteSqlRawAsync("""
CREATE TABLE IF NOT EXISTS talrezo_port_rules (
  Id BIGINT NOT NULL AUTO_INCREMENT,
  Protocol VARCHAR(16) NOT NULL,
  PortStart INT NOT NULL,
  PortEnd INT NOT NULL,
  Action VARCHAR(16) NOT NULL,
  SourceCidr VARCHAR(64) NULL,
  Comment VARCHAR(256) NULL,
  Enabled TINYINT(1) NOT NULL DEFAULT 1,
  CreatedAt DATETIME(6) NOT NULL,
  UpdatedAt DATETIME(6) NOT NULL,
  CreatedBy VARCHAR(128) NULL,
  PRIMARY KEY (Id),
  KEY IX_port_enabled_action (Enabled, Action),
  KEY IX_port_start (PortStart)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
""", ct);

        await db.Database.ExecuteSqlRawAsync("""
CREATE TABLE IF NOT EXISTS talrezo_traffic_events (
  Id BIGINT NOT NULL AUTO_INCREMENT,
  SourceIp VARCHAR(45) NOT NULL,
  DestPort INT NOT NULL,
  Protocol VARCHAR(8) NOT NULL,
  Action VARCHAR(16) NOT NULL,
  TimestampUtc DATETIME(6) NOT NULL,
  HitCount INT NOT NULL DEFAULT 1,
  PRIMARY KEY (Id),
  KEY IX_traffic_ts (TimestampUtc),
  KEY IX_traffic_src (SourceIp, DestPort, Action)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
""", ct);
    }

    /// <summary>Persist TalreZo config owner / API key into DB settings when DB values are empty.</summary>
    public static async Task SyncOwnerBindingFromConfigAsync(IServiceProvider sp, CancellationToken ct = default)
    {
        // Each key below is written only while its stored value is blank, so later configuration
        // changes do not overwrite values already saved in the database.
        var opts = sp.GetRequiredService<IOptions<TalreZoOptions>>().Value;
        var settings = sp.GetRequiredService<ISettingsService>();

        var central = opts.CentralApi;
        if (!string.IsNullOrWhiteSpace(central.ApiKey))
        {
            var existing = await settings.GetAsync("CentralApiKey", ct);
            if (string.IsNullOrWhiteSpace(existing))
                await settings.SetAsync("CentralApiKey", central.ApiKey.Trim(), ct);
        }

        if (!string.IsNullOrWhiteSpace(central.OwnerEmail))
        {
            var existing = await settings.GetAsync("OwnerEmail", ct);
            if (string.IsNullOrWhiteSpace(existing))
                await settings.SetAsync("OwnerEmail", central.OwnerEmail.Trim().ToUpperInvariant(), ct);
        }

        if (!string.IsNullOrWhiteSpace(central.OwnerUserId))
        {
            var existing = await settings.GetAsync("OwnerUserId", ct);
            if (string.IsNullOrWhiteSpace(existing))
                await settings.SetAsync("OwnerUserId", central.OwnerUserId.Trim(), ct);
        }

        var emergency = await settings.GetAsync("EmergencyPort", ct);
        // Only ports 1 to 65535 are seeded. For example, a configured 0 or 70000 leaves the
        // setting blank.
        if (string.IsNullOrWhiteSpace(emergency) &&
            opts.Firewall.EmergencyPort is >= 1 and <= 65535)
        {
            await settings.SetAsync(
                "EmergencyPort",
                opts.Firewall.EmergencyPort.ToString(),
                ct);
        }

        var paranoid = await settings.GetAsync(ParanoidModeService.SettingKey, ct);
        // When the setting is blank it defaults to the Off mode's name.
        if (string.IsNullOrWhiteSpace(paranoid))
            await settings.SetAsync(ParanoidModeService.SettingKey, TalreZo.Shared.Enums.ParanoidMode.Off.ToString(), ct);
    }

    /// <summary>
    /// One stored setting read before the host's container exists (for example FileLogging, which
    /// `talrezo log on|off` stores, when the logger is built). Null when the settings table can't
    /// be read yet (no connection string, no database, first start) or the key is unset.
    /// </summary>
    public static string? ReadStoredSetting(IConfiguration configuration, string key)
    {
        try
        {
            // The same registrations as the host's, so the connection string and context options
            // are resolved in one place.
            using var sp = new ServiceCollection().AddTalreZoCore(configuration).BuildServiceProvider();
            using var scope = sp.CreateScope();
            return scope.ServiceProvider.GetRequiredService<ISettingsService>().GetAsync(key).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
