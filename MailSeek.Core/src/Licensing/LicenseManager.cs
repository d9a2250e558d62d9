using MailSeek.Core.Settings;
using MailSeek.Licensing;

namespace MailSeek.Core.Licensing;

/// <summary>
/// Turns "what key / trial state do I have?" into what the rest of the app wants to know:
/// may it search, for how much longer, and how should the prompt look.
/// </summary>
/// <remarks>
/// <para>
/// An unreachable licence server never takes a working licence away: only a definitive refusal
/// from the server changes the state, and a key goes on working offline within the grace period.
/// </para>
/// <para>
/// <b>Pending activation</b>: a key stored with activated = false is activated on the next
/// <see cref="RevalidateAsync"/>; until then, and within the offline grace period, it counts as licensed.
/// </para>
/// </remarks>
public sealed class LicenseManager
{
	readonly AppSettings _settings;
	readonly LicenseVerifier _verifier;
	readonly ITrialStore _trial;
	readonly Func<DateTime> _now;
	readonly DateOnly _buildDate;
	readonly ActivationClient? _client;
	readonly string _appVersion;

	public LicenseManager(AppSettings settings, LicenseVerifier verifier, ITrialStore trialStore,
		DateOnly buildDate, Func<DateTime>? now = null, string? serverUrl = null, HttpClient? http = null, string? appVersion = null)
	{
		_settings = settings;
		_verifier = verifier;
		_trial = trialStore;
		_buildDate = buildDate;
		_now = now ?? (() => DateTime.UtcNow);
		_appVersion = appVersion ?? "";
		// The settings URL wins over the one passed in; with neither set, no client exists and
		// every key is checked offline only.
		var url = string.IsNullOrWhiteSpace(settings.LicenseServerUrl) ? serverUrl : settings.LicenseServerUrl;
		// The 20-second timeout applies only to the client created here; a supplied HttpClient
		// keeps its own.
		if (!string.IsNullOrWhiteSpace(url)) _client = new ActivationClient(http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, url);
	}

	/// <summary>Raised after an activation, takeover, deactivation or a server refusal has changed the licence state.</summary>
	public event Action<LicenseStatus>? Changed;

	/// <summary>True when this build talks to a licence server; false for keys alone (no server URL configured).</summary>
	public bool UsesServer => _client != null;

	/// <summary>The licence portal known to the server client; null without a server.</summary>
	public string? PortalUrl => _client?.PortalUrl;

	public LicenseStatus Status => Evaluate();

	/// <summary>Recomputed on each read of <see cref="Status"/>.</summary>
	public LicenseStatus Evaluate()
	{
		var instant = _now();
		var today = DateOnly.FromDateTime(instant);

		if (!string.IsNullOrWhiteSpace(_settings.LicenseKey))
		{
			var check = _verifier.Check(_settings.LicenseKey, today, _buildDate);
			switch (check.Problem)
			{
				case LicenseProblem.None:
					// The signature and the dates check out; does this machine also hold its place among
					// the seats? What is accepted before that is a grace period, not a licence.
					if (_client != null)
					{
						if (!_settings.LicenseActivated)
						{
							// signed out locally, or never confirmed within the grace period, means re-activate
							var pending = !_settings.LicenseSignedOut
								&& _settings.LicenseActivatedUtc is { } began
								&& instant - began <= LicensePolicy.OfflineGrace;
							if (!pending)
								return new LicenseStatus(LicenseState.NotActivated, check.License, 0,
									"The licence key is not activated on this PC");
						}
						// too long without one successful validation means the seat may have been taken
						else if (_settings.LicenseValidatedUtc is { } kept && instant - kept > LicensePolicy.OfflineGrace)
							return new LicenseStatus(LicenseState.ActivationStale, check.License, 0,
								"The licence could not be confirmed for a long time; connect to the internet and open Help › Licence");
					}
					return new LicenseStatus(LicenseState.Licensed, check.License, 0,
						$"Licensed to {check.License.Name} ({check.License.EditionName}; {check.License.UpdatesText})");

				case LicenseProblem.LicenseExpired:
					return new LicenseStatus(LicenseState.LicenseExpired, check.License, 0,
						$"The licence for {check.License.Name} expired on {check.License.Expires:d MMM yyyy}");

				case LicenseProblem.AfterUpdatesPeriod:
					return new LicenseStatus(LicenseState.UpdatesLapsed, check.License, 0,
						$"This version was released on {_buildDate:d MMM yyyy}, after the updates period of your licence ended ({check.License.UpdatesUntil:d MMM yyyy}). Renew, or install an earlier version");

				default:
					return new LicenseStatus(LicenseState.LicenseInvalid, null, 0, "The licence key is not valid");
			}
		}

		// A damaged record with a readable start date still runs the trial from that date; only a
		// damaged record with no date ends it.
		DateTime? since = _trial.Read(out var damaged);

		if (damaged && since is null)
			return new LicenseStatus(LicenseState.TrialExpired, null, 0, "The trial record is damaged; enter a licence key to continue");

		// The very first run: start the seven days now.
		if (since is null)
		{
			// Written once, so the seven days run from the first evaluation on this machine, not
			// from install.
			since = instant;
			_trial.Write(instant);
		}

		// Whole days rather than ceiling, so the count falls on the day after the first instead of a
		// day early. A clock set back by more than a day ends the trial.
		var elapsed = (int)Math.Floor((instant - since.Value).TotalDays);

		// Minus one is tolerated so a small clock correction or zone shift does not end the trial;
		// anything earlier does.
		if (elapsed < -1)
			return new LicenseStatus(LicenseState.TrialExpired, null, 0,
				"The clock has been set back; enter a licence key to continue");

		// A slightly back-set clock gives a negative elapsed, which counts as day zero rather than
		// adding days.
		int remaining = 7 - Math.Max(0, elapsed);

		return remaining <= 0
			? new LicenseStatus(LicenseState.TrialExpired, null, 0,
				"The free trial has ended; buy a licence to keep searching")
			: new LicenseStatus(LicenseState.Trial, null, remaining,
				remaining == 1 ? "Trial: last day" : $"Trial: {remaining} days left");
	}

	/// <summary>
	/// Checks, then (where this build has a server) registers, then stores. In that order: a refused activation must never
	/// be stored, and a half-bought state is worse than an unbought one. Fails closed on the server's say-so when
	/// one is configured.
	/// </summary>
	public async Task<ActivationOutcome> ActivateAsync(string token, CancellationToken ct = default)
	{
		var now = _now();

		var check = _verifier.Check(token, DateOnly.FromDateTime(now), _buildDate);

		// Not a licence at all, or one whose dates have run out: nothing will look different an hour from now.
		if (!check.IsValid) return ActivationOutcome.From(check);

		// Spaces are part of how ticket systems wrap a long token; store it the way the signature expects to read it back.
		var compact = new string(token.Where(c => !char.IsWhiteSpace(c)).ToArray());

		if (_client != null)
		{
			// The whitespace-free form is sent, the same form that is stored, so later validations
			// match the seat.
			var reply = await _client.ActivateAsync(compact, MachineId.Current, MachineId.FriendlyName, _appVersion, ct).ConfigureAwait(false);

			if (!reply.Ok)
			{
				Diagnostics.Log.Warn($"activation refused: {reply.Error} ({reply.SeatsUsed}/{reply.Seats})");
				// Unknown or absent error codes fall to NotLicensed, so only the listed codes get
				// their own message.
				var problem = reply.Error switch
				{
					"seat_limit"  => LicenseProblem.SeatLimit,
					"unreachable" => LicenseProblem.ServerUnreachable,
					"revoked"     => LicenseProblem.Revoked,
					"expired"     => LicenseProblem.LicenseExpired,
					"suspended"   => LicenseProblem.Suspended,
					_ => LicenseProblem.NotLicensed,
				};
				return new ActivationOutcome(problem, check.License, reply.Message ?? "",
					reply.PortalUrl ?? _client.PortalUrl, reply.SeatsUsed, reply.Seats);
			}

			// The seat is held first: never a licence accepted without a seat having been asked for.
			_settings.LicenseActivated = true;
			_settings.LicenseValidatedUtc = now;
		}

		_settings.LicenseSignedOut = false; // a key formerly taken away is back on this machine
		_settings.LicenseKey = compact;
		// Without a server this stamp alone drives the pending-activation grace check in Evaluate.
		_settings.LicenseActivatedUtc = now;

		// A failed save is logged, not thrown: the in-memory settings still hold the licence for
		// this session.
		try { _settings.Save(); }
		catch (Exception ex) { Diagnostics.Log.Warn($"saving licence: {ex.Message}"); }

		Diagnostics.Log.Info($"licence activated: {check.License.Id} ({check.License.EditionName}, updates until {check.License.UpdatesUntil:yyyy-MM-dd}){(_client == null ? " (offline)" : "")}");

		// Raised after the settings are changed so listeners read the new state.
		Changed?.Invoke(Status);

		return new ActivationOutcome(LicenseProblem.None, check.License);
	}

	/// <summary>Synchronous form of <see cref="ActivateAsync"/>.</summary>
	public ActivationOutcome Activate(string token) => ActivateAsync(token).GetAwaiter().GetResult();

	/// <summary>
	/// Asks the licence server for this PC's seat, so the key moves here from the machines that held it.
	/// Without a server no takeover is possible, and this says so. A key that is not valid for this build cannot seat anyone.
	/// </summary>
	public async Task<ActivationOutcome> TakeOverAsync(string token, CancellationToken ct = default)
	{
		var now = _now();
		var check = _verifier.Check(token, DateOnly.FromDateTime(now), _buildDate);

		if (!check.IsValid) return ActivationOutcome.From(check);

		// Takeover needs the server to move the seat; without one the key is not stored either.
		if (_client == null)
			return new ActivationOutcome(LicenseProblem.ServerUnreachable, check.License,
				"No licence server is configured.");

		var compact = new string(token.Where(c => !char.IsWhiteSpace(c)).ToArray());
		var reply = await _client.TakeOverAsync(compact, MachineId.Current, MachineId.FriendlyName, _appVersion, ct).ConfigureAwait(false);

		if (!reply.Ok)
		{
			Diagnostics.Log.Warn("takeover refused: " + reply.Error);
			var problem = reply.Error switch
			{
				"cooldown"    => LicenseProblem.TakeOverCooldown,
				"suspended"   => LicenseProblem.Suspended,
				"unreachable" => LicenseProblem.ServerUnreachable,
				"revoked"     => LicenseProblem.Revoked,
				"expired"     => LicenseProblem.LicenseExpired,
				_ => LicenseProblem.NotLicensed,
			};
			return new ActivationOutcome(problem, check.License, reply.Message ?? "", reply.PortalUrl ?? _client.PortalUrl, reply.SeatsUsed, reply.Seats);
		}

		_settings.LicenseActivated = true;
		_settings.LicenseSignedOut = false;
		_settings.LicenseValidatedUtc = now;
		_settings.LicenseKey = compact;
		_settings.LicenseActivatedUtc = now;

		try { _settings.Save(); }
		catch (Exception ex) { Diagnostics.Log.Warn($"saving licence: {ex.Message}"); }

		Diagnostics.Log.Info("licence moved to this PC: " + check.License.Id);

		Changed?.Invoke(Status);

		return new ActivationOutcome(LicenseProblem.None, check.License, "This PC now holds the licence; your other PCs will ask for the key again.");
	}

	/// <summary>
	/// Rate-limited to <see cref="LicensePolicy.RevalidateEvery"/> unless forced, and only a definitive refusal from the
	/// server changes anything: an unreachable server keeps the grace window rolling.
	/// </summary>
	public async Task RevalidateAsync(bool force = false, CancellationToken ct = default)
	{
		if (_client == null || string.IsNullOrWhiteSpace(_settings.LicenseKey)) return;

		if (!_settings.LicenseActivated)
		{
			// The key is installed but this PC holds no seat yet: activate it now. A definitive refusal
			// signs this PC out; an unreachable server is tried again next time.
			// A key that was given back on this PC is not silently re-seated.
			if (_settings.LicenseSignedOut) return;
			// Reuses ActivateAsync, which on success also sets LicenseActivated and the validation
			// time.
			var back = await ActivateAsync(_settings.LicenseKey, ct).ConfigureAwait(false);
			if (back.IsValid)
				Diagnostics.Log.Info("licence: pending activation confirmed by the server");
			else if (back.Problem != LicenseProblem.ServerUnreachable)
			{
				Diagnostics.Log.Warn($"licence: pending activation refused ({back.Problem})");
				// Signing out stops further automatic activation attempts, and Evaluate then
				// reports NotActivated.
				_settings.LicenseSignedOut = true;
				try { _settings.Save(); }
				catch { }

				Changed?.Invoke(Status);
			}
			return;
		}

		var now = _now();

		// Unforced calls within RevalidateEvery of the last success send nothing.
		if (!force && _settings.LicenseValidatedUtc is { } last && now - last < LicensePolicy.RevalidateEvery) return;

		var reply = await _client.ValidateAsync(_settings.LicenseKey, MachineId.Current, _appVersion, ct).ConfigureAwait(false);

		if (reply.Ok)
		{
			_settings.LicenseValidatedUtc = now;
			try { _settings.Save(); } catch { /* picked up by the next save anyway */ }
			return;
		}

		// Only these codes take the seat away; any other error, including unreachable, leaves the
		// state and the grace window as they were.
		if (reply.Error is "not_activated" or "revoked" or "invalid_key")
		{
			Diagnostics.Log.Warn("licence validation: " + reply.Error);

			_settings.LicenseActivated = false;
			_settings.LicenseSignedOut = true;
			try { _settings.Save(); } catch { }

			Changed?.Invoke(Status);
		}
	}

	public void Deactivate()
	{
		// Clears every licence field, so the next Evaluate falls back to the trial record.
		_settings.LicenseKey = null;
		_settings.LicenseActivatedUtc = null;
		_settings.LicenseActivated = false;
		_settings.LicenseSignedOut = false;
		_settings.LicenseValidatedUtc = null;

		try { _settings.Save(); }
		catch { }

		Changed?.Invoke(Status);
	}
}
