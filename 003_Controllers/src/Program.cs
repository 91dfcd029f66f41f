/*
 * Configures and runs the API host. It layers an optional machine-wide settings file over the
 * defaults, writes Serilog output to the console and to api.log (unless FileLogging, stored by
 * `talrezo log` or configured, is off), and registers the shared core
 * services, controllers, web pages and cookie sign-in. It then tries to prepare the database and
 * maps the controllers, the pages and a health endpoint.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Serilog;
using TalreZo.Shared;
using TalreZo.Shared.Logging;
using TalreZo.Web.Services;

var builder = WebApplication.CreateBuilder(args);

// Added after the default sources, so a key in this file wins over the same key from them; a
// missing file is skipped and the file is watched for edits.
builder.Configuration.AddJsonFile("/etc/talrezo/appsettings.json", optional: true, reloadOnChange: true);

builder.Host.UseSerilog((ctx, cfg) =>
{
    // FileLogging stored by `talrezo log on|off` wins over the configured value when it can be read.
    var fileLogging = ServiceCollectionExtensions.ReadStoredSetting(ctx.Configuration, "FileLogging");
    var logConfiguration = fileLogging is null
        ? ctx.Configuration
        : new ConfigurationBuilder().AddConfiguration(ctx.Configuration)
            .AddInMemoryCollection([new("TalreZo:Logging:FileLogging", fileLogging)]).Build();
    TalreZoFileLogging.WriteToTalreZoFile(
            cfg.MinimumLevel.Information()
               .Enrich.FromLogContext()
               .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"),
            logConfiguration,
            "api.log");
});

builder.Services.AddTalreZoCore(builder.Configuration);
builder.Services.AddControllers();
// The web pages (002_TalreZoWebPages) are served by this host; their files sit under /src.
builder.Services.AddRazorPages(o => o.RootDirectory = "/src");
builder.Services.AddScoped<WebsiteSettingsService>();
builder.Services.AddScoped<TalreZoControlClient>();
builder.Services.AddScoped<IpeirosReadinessService>();
builder.Services.AddSingleton<TalreZoServiceLockReader>();
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen();

builder.Services
    .AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/Login";
        options.SlidingExpiration = true;
        options.ExpireTimeSpan = TimeSpan.FromHours(12);
    });

builder.Services.AddAuthorization();

var app = builder.Build();

// A failure here is logged as a warning and startup carries on, so the host still starts without a
// usable database.
try
{
    await app.Services.EnsureTalreZoDatabaseAsync();
}
catch (Exception ex)
{
    Log.Warning(ex, "Database migrate/ensure skipped.");
}

if (app.Environment.IsDevelopment())
{
    app.UseSwagger();
    app.UseSwaggerUI();
}

app.UseSerilogRequestLogging();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapRazorPages();

// No authorization is attached to this route, so it answers without sign-in.
app.MapGet("/health", () => Results.Ok(new { status = "ok", service = "TalreZo.Api", utc = DateTime.UtcNow }));

app.Run();
