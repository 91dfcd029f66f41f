/*
 * Renders a console traffic dashboard, either once or redrawn inside a Spectre.Console live
 * display until Ctrl+C or the caller's token cancels. RunAsync clamps its inputs and routes Ctrl+C
 * into a linked token. On each tick it asks the traffic service to ingest system data, then has
 * BuildViewAsync assemble a fresh renderable. BuildViewAsync and BuildPortsPanel prefer the
 * dashboard live metrics and fall back to figures computed from the traffic snapshot when those
 * metrics are null or their call throws. The paranoid-mode service is queried only when live
 * metrics supply no mode or emergency port.
 */
using System.Globalization;
using Spectre.Console;
using Spectre.Console.Rendering;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Services;

namespace TalreZo.Cli;

/// <summary>
/// SSH-style live traffic view: connections, top attackers/ports, and a scrolling event feed.
/// </summary>
internal static class LiveTrafficMonitor
{
	public static async Task RunAsync(
		ITrafficMonitorService traffic,
		IDashboardMetricsService metrics,
		IParanoidModeService paranoid,
		int intervalMs,
		int feedRows,
		bool once,
		CancellationToken ct)
	{
		// Out-of-range values are pulled to the nearest bound, so an interval of 100 becomes 500
		// ms and 200 feed rows become 80.
		intervalMs = Math.Clamp(intervalMs, 500, 60_000);
		feedRows = Math.Clamp(feedRows, 5, 80);

		using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
		// Setting e.Cancel keeps the process alive, so cancellation ends the loop normally and the
		// closing "stopped" line still prints.
		Console.CancelKeyPress += (_, e) =>
		{
			e.Cancel = true;
			linked.Cancel();
		};

		// Both single-snapshot paths skip ingestion and show tick 1.
		if (once)
		{
			AnsiConsole.Write(await BuildViewAsync(traffic, metrics, paranoid, feedRows, 1, linked.Token));
			return;
		}

		var interactive = AnsiConsole.Profile.Capabilities.Interactive;
		if (!interactive)
		{
			AnsiConsole.MarkupLine("[yellow]Non-interactive terminal — printing one snapshot. Use a real TTY for live refresh.[/]");
			AnsiConsole.Write(await BuildViewAsync(traffic, metrics, paranoid, feedRows, 1, linked.Token));
			return;
		}

		var tick = 0;
		// With AutoClear(false), the last frame stays on screen after stopping; a frame taller
		// than the terminal is cut from the bottom with an ellipsis.
		await AnsiConsole.Live(new Markup("[grey]Connecting…[/]"))
			.AutoClear(false)
			.Overflow(VerticalOverflow.Ellipsis)
			.Cropping(VerticalOverflowCropping.Bottom)
			.StartAsync(async ctx =>
			{
				while (!linked.IsCancellationRequested)
				{
					tick++;
					try
					{
						try
						{
							await traffic.IngestFromSystemAsync(linked.Token);
						}
						catch
						{
							// Ingestion is best-effort; the view is still built from stored data.
						}

						var view = await BuildViewAsync(traffic, metrics, paranoid, feedRows, tick, linked.Token);
						ctx.UpdateTarget(view);
					}
					catch (OperationCanceledException)
					{
						break;
					}
					catch (Exception ex)
					{
						ctx.UpdateTarget(new Panel($"[red]Error:[/] {Markup.Escape(ex.Message)}")
							.Header("TalreZo live traffic")
							.BorderColor(Color.Red));
					}

					try
					{
						await Task.Delay(intervalMs, linked.Token);
					}
					catch (OperationCanceledException)
					{
						break;
					}
				}
			});

		AnsiConsole.MarkupLine("[grey]Live traffic stopped.[/]");
	}

	private static async Task<IRenderable> BuildViewAsync(
		ITrafficMonitorService traffic,
		IDashboardMetricsService metrics,
		IParanoidModeService paranoid,
		int feedRows,
		int tick,
		CancellationToken ct)
	{
		DashboardLiveDto? live = null;
		try
		{
			live = await metrics.GetLiveAsync(null, null, ct);
		}
		catch
		{
			// Live metrics are optional; the traffic snapshot is used instead.
		}

		// At least 40 events are fetched so the fallback totals and port ranking have data even
		// when few feed rows are shown, e.g. feedRows 10 still fetches 40.
		var snapshot = await traffic.GetSnapshotAsync(Math.Max(feedRows, 40), ct);
		var mode = live?.ParanoidMode ?? (await paranoid.GetModeAsync(ct)).ToString();
		var emergencyPort = live?.EmergencyPort ?? await paranoid.GetEmergencyPortAsync(ct);
		var stamp = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture);

		var kpis = live?.Kpis;
		// Fallback totals sum HitCount over the snapshot's recent events whose Action matches
		// exactly and case-sensitively.
		var blocked = kpis?.BlockedHitsLastMinute
			?? snapshot.Recent.Where(x => x.Action == "Blocked").Sum(x => x.HitCount);
		var allowed = kpis?.AllowedHitsLastMinute
			?? snapshot.Recent.Where(x => x.Action == "Allowed").Sum(x => x.HitCount);
		var threats = kpis?.UniqueAttackersToday
			?? snapshot.TopSources.Count(x => x.Blocked > 0);
		var attacksToday = kpis?.AttacksToday ?? 0;
		var score = kpis?.ThreatScore ?? 0;
		// Blocked 30 and allowed 10 give 75.0%; when both are zero the rate is 0 instead of
		// dividing by zero.
		var blockRatePct = kpis is not null
			? kpis.BlockRatePct
			: (blocked + allowed == 0 ? 0 : Math.Round(100.0 * blocked / (blocked + allowed), 1));

		var modeGrid = new Grid()
			.AddColumn(new GridColumn().NoWrap())
			.AddColumn(new GridColumn().NoWrap())
			.AddColumn(new GridColumn());
		modeGrid.AddRow(
			new Markup($"[bold]Mode[/] [cyan]{Markup.Escape(mode)}[/]"),
			new Markup($"[bold]Emergency[/] [yellow]:{emergencyPort}[/]"),
			new Markup($"[grey]{Markup.Escape(stamp)} · tick {tick} · Ctrl+C quit[/]"));

		var kpiTable = new Table()
			.Border(TableBorder.Rounded)
			.BorderColor(Color.Grey)
			.HideHeaders()
			.AddColumn("")
			.AddColumn("")
			.AddColumn("")
			.AddColumn("");
		kpiTable.AddRow(
			new Markup($"[red bold]BLOCKED/min[/]\n[red]{blocked:N0}[/]"),
			new Markup($"[green bold]ALLOWED/min[/]\n[green]{allowed:N0}[/]"),
			new Markup($"[yellow bold]THREATS[/]\n[yellow]{threats:N0}[/] unique"),
			new Markup($"[bold]TODAY / SCORE[/]\n[red]{attacksToday:N0}[/] · {ColorizeScore(score)} ({blockRatePct:0.#}% block)"));

		var sources = new Table()
			.Title("[bold]Top sources (15 min)[/]")
			.Border(TableBorder.Simple)
			.BorderColor(Color.Grey)
			.AddColumn("Source IP")
			.AddColumn(new TableColumn("Hits").RightAligned())
			.AddColumn(new TableColumn("Blocked").RightAligned())
			.AddColumn(new TableColumn("Allowed").RightAligned());

		// Live attacker entries carry only a count, so it fills both Hits and Blocked while
		// Allowed is 0; either source is capped at 8 rows.
		var topRows = live?.TopAttackers?.Count > 0
			? live.TopAttackers.Select(t => (t.Name, t.Count, t.Count, 0)).Take(8)
			: snapshot.TopSources.Select(t => (t.SourceIp, t.Connections, t.Blocked, t.Allowed)).Take(8);

		var any = false;
		foreach (var (ip, hits, b, a) in topRows)
		{
			any = true;
			sources.AddRow(
				Markup.Escape(ip),
				hits.ToString("N0"),
				$"[red]{b:N0}[/]",
				$"[green]{a:N0}[/]");
		}

		// A placeholder row keeps the table from rendering empty.
		if (!any)
			sources.AddRow("[grey]—[/]", "0", "0", "0");

		var ports = BuildPortsPanel(live, snapshot);

		var feed = new Table()
			.Title("[bold]Live feed[/]")
			.Border(TableBorder.SimpleHeavy)
			.BorderColor(Color.Grey)
			.Expand()
			.AddColumn("UTC")
			.AddColumn("Source")
			.AddColumn("Port")
			.AddColumn("Proto")
			.AddColumn("Action")
			.AddColumn(new TableColumn("Hits").RightAligned());

		var recentAttacks = live?.RecentAttacks;
		// Live attacks are merged with the snapshot's non-blocked events. Duplicates by Id keep
		// the first occurrence, which is the live entry because it comes first. The result is
		// ordered newest first and capped at feedRows.
		var events = recentAttacks is not null && recentAttacks.Count > 0
			? recentAttacks
				.Concat(snapshot.Recent.Where(r => r.Action != "Blocked"))
				.GroupBy(x => x.Id)
				.Select(g => g.First())
				.OrderByDescending(x => x.TimestampUtc)
				.Take(feedRows)
				.ToList()
			: snapshot.Recent.Take(feedRows).ToList();
		if (events.Count == 0)
		{
			feed.AddRow("[grey]waiting for events…[/]", "", "", "", "", "");
			// The sampling tip appears only when the feed is empty and the mode is Off or
			// PowerDown, compared case-insensitively.
			if (string.Equals(mode, "Off", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(mode, "PowerDown", StringComparison.OrdinalIgnoreCase))
			{
				feed.AddRow("[yellow]Tip:[/] enable Watchful+ for live sampling", "", "", "", "", "");
			}
		}
		else
		{
			foreach (var e in events)
			{
				// Any action other than "Blocked", in any letter case, is shown as ALLOWED.
				var action = e.Action.Equals("Blocked", StringComparison.OrdinalIgnoreCase)
					? "[red bold]BLOCKED[/]"
					: "[green]ALLOWED[/]";
				feed.AddRow(
					e.TimestampUtc.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
					Markup.Escape(e.SourceIp),
					e.DestPort.ToString(CultureInfo.InvariantCulture),
					Markup.Escape(e.Protocol),
					action,
					e.HitCount.ToString("N0"));
			}
		}

		// Stacked top to bottom: mode header, KPI row, sources and ports side by side, then the
		// feed.
		return new Rows(
			new Panel(modeGrid).Header("[bold cyan]TalreZo · Live Traffic[/]").BorderColor(Color.Cyan1),
			kpiTable,
			new Columns(sources, ports),
			feed);
	}

	private static IRenderable BuildPortsPanel(DashboardLiveDto? live, TrafficSnapshotDto snap)
	{
		var table = new Table()
			.Title("[bold]Hot ports[/]")
			.Border(TableBorder.Simple)
			.BorderColor(Color.Grey)
			.AddColumn("Port")
			.AddColumn(new TableColumn("Hits").RightAligned());

		// Live port entries are shown by their Name text, capped at 8.
		if (live?.TopPorts is { Count: > 0 })
		{
			foreach (var p in live.TopPorts.Take(8))
				table.AddRow(Markup.Escape(p.Name), $"[red]{p.Count:N0}[/]");

			return table;
		}

		// The fallback groups blocked recent events by destination port, sums their hits, and
		// keeps the 8 busiest.
		var ports = snap.Recent
			.Where(x => x.Action == "Blocked")
			.GroupBy(x => x.DestPort)
			.Select(g => (Port: g.Key, Hits: g.Sum(x => x.HitCount)))
			.OrderByDescending(x => x.Hits)
			.Take(8)
			.ToList();

		if (ports.Count == 0)
		{
			table.AddRow("[grey]—[/]", "0");
			return table;
		}

		foreach (var (port, hits) in ports)
			table.AddRow(port.ToString(CultureInfo.InvariantCulture), $"[red]{hits:N0}[/]");

		return table;
	}

	/// <summary>
	/// Scores of 80 and above are bold red, 55–79 red, 30–54 yellow, and anything lower green; for
	/// example, 60 renders red.
	/// </summary>
	private static string ColorizeScore(int score) => score switch
	{
		>= 80 => $"[red bold]{score}[/]",
		>= 55 => $"[red]{score}[/]",
		>= 30 => $"[yellow]{score}[/]",
		_ => $"[green]{score}[/]",
	};
}
