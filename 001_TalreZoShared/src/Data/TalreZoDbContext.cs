/*
 * Maps the agent's five tables for Entity Framework Core and exposes each one as a DbSet property.
 * OnModelCreating sets table names, keys, column lengths, enum-to-text conversions and indexes, so
 * column sizes and index uniqueness come from here rather than from the entity classes. No
 * relationships between the tables are configured, so each entity is queried on its own.
 */
using Microsoft.EntityFrameworkCore;
using TalreZo.Shared.Entities;

namespace TalreZo.Shared.Data;

public sealed class TalreZoDbContext : DbContext
{
    public TalreZoDbContext(DbContextOptions<TalreZoDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// These are expression-bodied, so each access calls Set&lt;T&gt;() instead of reading a stored
    /// field; the other four sets work the same way.
    /// </summary>
    public DbSet<IpEntry> IpEntries => Set<IpEntry>();
    public DbSet<AuditLogEntry> AuditLogs => Set<AuditLogEntry>();
    public DbSet<AppSetting> Settings => Set<AppSetting>();
    public DbSet<PortRule> PortRules => Set<PortRule>();
    public DbSet<TrafficEvent> TrafficEvents => Set<TrafficEvent>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<IpEntry>(e =>
        {
            e.ToTable("talrezo_ip_entries");
            e.HasKey(x => x.Id);
            // 45 characters fits the longest textual IPv6 form, including one with an embedded
            // IPv4 tail. The unique index below allows one row per exact string, so saving the
            // same text twice fails.
            e.Property(x => x.IpAddress).HasMaxLength(45).IsRequired();
            // 16 bytes holds an IPv6 address, while an IPv4 address needs 4; this column is
            // indexed but not unique.
            e.Property(x => x.IpAddressBytes).HasMaxLength(16).IsRequired();
            e.Property(x => x.Comment).HasMaxLength(512);
            e.Property(x => x.ReportedBy).HasMaxLength(128);
            // Status and Source are stored by enum member name rather than number, so renaming a
            // member leaves existing rows unreadable, while changing the numeric values does not.
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(32);
            e.Property(x => x.Source).HasConversion<string>().HasMaxLength(64);
            e.HasIndex(x => x.IpAddress).IsUnique();
            e.HasIndex(x => x.IpAddressBytes);
            e.HasIndex(x => x.Status);
            e.HasIndex(x => x.Source);
            e.HasIndex(x => x.CreatedAt);
            // Composite index for filters on status and source together, for example blocked
            // entries that came from a public feed.
            e.HasIndex(x => new { x.Status, x.Source });
        });

        modelBuilder.Entity<AuditLogEntry>(e =>
        {
            e.ToTable("talrezo_audit_log");
            e.HasKey(x => x.Id);
            e.Property(x => x.Action).HasMaxLength(64).IsRequired();
            e.Property(x => x.AdminUser).HasMaxLength(128);
            e.Property(x => x.Details).HasMaxLength(2000);
            e.HasIndex(x => x.Timestamp);
        });

        modelBuilder.Entity<AppSetting>(e =>
        {
            e.ToTable("talrezo_settings");
            // The key itself is the primary key, so each setting holds at most one value.
            e.HasKey(x => x.Key);
            e.Property(x => x.Key).HasMaxLength(128);
            e.Property(x => x.Value).HasMaxLength(4000);
        });

        modelBuilder.Entity<PortRule>(e =>
        {
            e.ToTable("talrezo_port_rules");
            e.HasKey(x => x.Id);
            e.Property(x => x.Protocol).HasConversion<string>().HasMaxLength(16);
            e.Property(x => x.Action).HasConversion<string>().HasMaxLength(16);
            e.Property(x => x.SourceCidr).HasMaxLength(64);
            e.Property(x => x.Comment).HasMaxLength(256);
            e.Property(x => x.CreatedBy).HasMaxLength(128);
            // Indexes enabled and action as a pair, and PortStart alone for port lookups.
            e.HasIndex(x => new { x.Enabled, x.Action });
            e.HasIndex(x => x.PortStart);
        });

        modelBuilder.Entity<TrafficEvent>(e =>
        {
            e.ToTable("talrezo_traffic_events");
            e.HasKey(x => x.Id);
            // Traffic events keep the source address only as text, with no byte column, and store
            // Protocol and Action as plain strings rather than enums.
            e.Property(x => x.SourceIp).HasMaxLength(45).IsRequired();
            e.Property(x => x.Protocol).HasMaxLength(8);
            e.Property(x => x.Action).HasMaxLength(16);
            e.HasIndex(x => x.TimestampUtc);
            // Groups events by source, destination port and action; TimestampUtc is indexed
            // separately for time-range queries.
            e.HasIndex(x => new { x.SourceIp, x.DestPort, x.Action });
        });
    }
}
