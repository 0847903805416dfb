/*
 * Keeps desktop calendar reminders for one signed-in owner in a stored state record guarded by the
 * "calendar-state" lock. The record holds the enabled flag, a session stamp, an epoch, the
 * reminders already shown and the last issue. Enabling validates the session, registers the URI
 * protocol and a startup entry, then starts a worker whose Run loop sweeps a short window each
 * minute and shows toasts. Each new epoch makes a running worker stop at its next check. Clicking
 * a toast goes through Activate, which stores a short-lived pending target that Consume hands to
 * the app once.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Mail.Desktop;

sealed class CalendarDesktopNotices(CalendarNoticeState? state = null, Func<string?>? session = null, Func<DateTimeOffset>? now = null)
{
	readonly CalendarNoticeState storage = state ?? new(null, "calendar");
	readonly Func<string?> readSession = session ?? SessionVault.Read;
	readonly Func<DateTimeOffset> clock = now ?? (() => DateTimeOffset.UtcNow);
	string Stamp() => OrganizerFileExport.Stamp(readSession(), clock());
	/// <summary>
	/// A record counts as current only while it is enabled and stamped with the active session; a
	/// stamp that cannot be computed counts as not current.
	/// </summary>
	bool Current(CalendarDesktopState state){ try{return state.Enabled&&state.Stamp==Stamp();}catch(DesktopFailure){return false;} }
	internal static string Activation(string epoch, string key)=>"jaltarel-mail-calendar://open/"+epoch+"/"+key;
	/// <summary>
	/// Accepts only the shape Activation builds, a 32-character and a 64-character lowercase hex
	/// part anchored at both ends; anything else throws calendar_notice_invalid.
	/// </summary>
	internal static (string Epoch, string Key) ActivationKey(string uri)
	{
		Match match=Regex.Match(uri,@"\Ajaltarel-mail-calendar://open/([a-f0-9]{32})/([a-f0-9]{64})\z",RegexOptions.CultureInvariant);
		if(!match.Success) throw new DesktopFailure("calendar_notice_invalid"); return (match.Groups[1].Value,match.Groups[2].Value);
	}
	internal async Task<object> Status(string owner)
	{
		GoogleVault.Owner(owner);
		await using var _=await storage.Lock("calendar-state");
		var state=storage.Read<CalendarDesktopState>("state"); string? stamp; try{stamp=Stamp();}catch(DesktopFailure){stamp=null;}
		// State for another owner or another stamp reads as disabled with no issue.
		var matches=state!=null&&state.Owner==owner&&state.Stamp==stamp;
		var enabled=matches&&state!.Enabled; var issue=matches?state!.Issue:"";
		// A heartbeat older than three minutes reports calendar_worker_pending, e.g. one at 10:00
		// checked at 10:04; Permitted is false only for the blocked issue.
		if(enabled&&state!.Heartbeat is {} beat&&clock()-beat>TimeSpan.FromMinutes(3))issue="calendar_worker_pending"; return new{Enabled=enabled,Permitted=issue!="calendar_notifications_blocked",Issue=issue};
	}
	internal async Task<object> SetEnabled(string owner,bool enabled)
	{
		// Disabling keeps the record but gives it a new epoch so a running worker exits, forgets
		// shown reminders and drops any pending activation, then removes startup and clears
		// toasts.
		GoogleVault.Owner(owner); if(!enabled){await using(await storage.Lock("calendar-state")){var state=storage.Read<CalendarDesktopState>("state");if(state!=null&&state.Owner!=owner)throw new DesktopFailure("calendar_session_changed");if(state!=null)storage.Write("state",state with{Enabled=false,Epoch=Guid.NewGuid().ToString("N"),Seen=[],Issue=""});storage.Remove("pending");}CalendarDesktopRuntime.SetStartup(false);await CalendarToast.Invoke("clear",null,null,"calendar");return await Status(owner);}
		// The stamp is rechecked under each lock so a session switch during server validation
		// throws instead of saving stale state. A non-"0" toast status stores a disabled, blocked
		// record. An enabled record for the same owner and stamp is kept, so its shown reminders
		// survive.
		var stamp=Stamp(); using(var api=new CalendarNoticeApi()) await api.Validate(owner,stamp); CalendarDesktopRuntime.Register(); if(await CalendarToast.Invoke("status",null,null,"calendar")!="0"){await using(await storage.Lock("calendar-state")){if(stamp!=Stamp())throw new DesktopFailure("calendar_session_changed");var at=clock();storage.Write("state",new CalendarDesktopState(owner,stamp,Guid.NewGuid().ToString("N"),false,false,at,at,DesktopEnvironment.TimeZoneId(),[],"calendar_notifications_blocked"));}return new{Enabled=false,Permitted=false,Issue="calendar_notifications_blocked"};} await using(await storage.Lock("calendar-state")){if(stamp!=Stamp())throw new DesktopFailure("calendar_session_changed");var state=storage.Read<CalendarDesktopState>("state");var at=clock();if(state==null||state.Owner!=owner||state.Stamp!=stamp||!state.Enabled)storage.Write("state",new CalendarDesktopState(owner,stamp,Guid.NewGuid().ToString("N"),true,false,at,at,DesktopEnvironment.TimeZoneId(),[],""));}CalendarDesktopRuntime.SetStartup(true);await Restart();return await Status(owner);
	}
	/// <summary>
	/// After the flag changes, existing toasts are cleared so none shown under the old setting
	/// remains; without matching state nothing is written.
	/// </summary>
	internal async Task<object> Preview(string owner,bool? enabled=null){GoogleVault.Owner(owner);await using(await storage.Lock("calendar-state")){var state=storage.Read<CalendarDesktopState>("state");if(state==null||state.Owner!=owner||state.Stamp!=Stamp())return new{Enabled=false,Permitted=true,Issue=""};if(enabled!=null)storage.Write("state",state with{Preview=enabled.Value});if(enabled==null)return new{Enabled=state.Preview,Permitted=true,Issue=""};}await CalendarToast.Invoke("clear",null,null,"calendar");return new{Enabled=enabled.Value,Permitted=true,Issue=""};}
	internal async Task Restart()
	{
		// The new epoch retires any worker already running, and the null heartbeat marks the new
		// one as not yet reporting.
		string? epoch = null; await using (await storage.Lock("calendar-state")){ var state=storage.Read<CalendarDesktopState>("state"); if(state!=null&&Current(state)){epoch=Guid.NewGuid().ToString("N");storage.Write("state",state with{Epoch=epoch,Heartbeat=null});}}if(epoch==null)return;
		DesktopUpdates.EnsureShortcut();CalendarDesktopRuntime.StartWorker(epoch);
	}
	internal async Task SessionChanged(CalendarNoticeApi? suppliedApi=null,Action<bool>? startup=null,Func<Task>? clear=null,Action<string>? start=null)
	{
		CalendarDesktopState? previous=null;string? replacement=null;string? epoch=null;
		// State that is not current, including merely disabled state, gets a new epoch, an empty
		// Seen list and preview off.
		await using(await storage.Lock("calendar-state")){var state=storage.Read<CalendarDesktopState>("state");if(state!=null&&!Current(state)){previous=state;epoch=Guid.NewGuid().ToString("N");storage.Write("state",state with{Enabled=false,Epoch=epoch,Seen=[],Preview=false});storage.Remove("pending");try{replacement=Stamp();}catch(DesktopFailure){}}}
		// Only a record that was enabled and has a stamp for the new session is carried over,
		// validated against the previous owner outside the lock.
		if(previous==null)return;startup??=CalendarDesktopRuntime.SetStartup;clear??=async()=>await CalendarToast.Invoke("clear",null,null,"calendar");start??=CalendarDesktopRuntime.StartWorker;startup(false);await clear();if(!previous.Enabled||replacement==null)return;using var ownedApi=suppliedApi==null?new CalendarNoticeApi(readSession:readSession):null;await (suppliedApi??ownedApi!).Validate(previous.Owner,replacement);
		// Re-enables only if the epoch and stamp are unchanged since validation; EnabledAt and
		// LastScan move to now so reminders due before the switch are not shown.
		await using(await storage.Lock("calendar-state")){var current=storage.Read<CalendarDesktopState>("state");if(current==null||current.Epoch!=epoch||replacement!=Stamp())return;var at=clock();storage.Write("state",current with{Stamp=replacement,Enabled=true,EnabledAt=at,LastScan=at,Issue="",Heartbeat=null});}startup(true);start(epoch!);
	}
	internal async Task Run(string epoch)
	{
		// The worker lock is held for the whole loop; next starts at MinValue so the first pass
		// sweeps at once.
		if(!Regex.IsMatch(epoch,@"\A[a-f0-9]{32}\z"))throw new DesktopFailure("calendar_notice_invalid");await using var worker=await storage.Lock("calendar-worker");using var api=new CalendarNoticeApi(readSession:readSession);DateTimeOffset next=DateTimeOffset.MinValue;
		while(true)
		{
			CalendarDesktopState? state;await using(await storage.Lock("calendar-state")){state=storage.Read<CalendarDesktopState>("state");if(state==null||state.Epoch!=epoch||!Current(state))break;}
			// State is checked every five seconds but sweeps run at most once a minute, and next
			// advances after failures too, so a failing fetch retries a minute later.
			if(clock()>=next)
			{
				// Title and local start appear only with preview on. A calendar_session_changed
				// failure disables reminders, empties Seen, removes startup, clears toasts and
				// ends the loop; other failures are stored as the issue and reminders stay on.
				try{await Sweep(state,api,(target,preview)=>CalendarToast.Invoke("show",CalendarToast.Xml(Activation(epoch,target.Key),preview?target.Title:null,preview?target.Start.ToLocalTime().ToString("g",CultureInfo.CurrentCulture):null),target.Key,"calendar"));}
				catch(Exception error) when(error is DesktopFailure or HttpRequestException or TaskCanceledException or IOException or System.Text.Json.JsonException){string issue=error is DesktopFailure failure?failure.Code:"calendar_notice_fetch_failed";await using(await storage.Lock("calendar-state")){var current=storage.Read<CalendarDesktopState>("state");if(current?.Epoch==epoch)storage.Write("state",current with{Issue=issue,Heartbeat=clock(),Enabled=issue!="calendar_session_changed",Seen=issue=="calendar_session_changed"?[]:current.Seen});Trace.TraceWarning("Calendar reminder worker: {0}",issue);if(issue=="calendar_session_changed"){CalendarDesktopRuntime.SetStartup(false);await CalendarToast.Invoke("clear",null,null,"calendar");break;}}} next=clock().AddMinutes(1);
			}await Task.Delay(TimeSpan.FromSeconds(5)); state=null;
		}
	}
	internal async Task Sweep(CalendarDesktopState snapshot,CalendarNoticeApi api,Func<CalendarDesktopTarget,bool,Task> show)
	{
		// The window starts at the latest of LastScan, EnabledAt and ten minutes ago: with
		// LastScan 12:00, EnabledAt 09:00 and now 12:30 it scans 12:20 to 12:30 plus one
		// millisecond, so a reminder due exactly now is included.
		var now=clock();var from=new[]{snapshot.LastScan,snapshot.EnabledAt,now.AddMinutes(-10)}.Max();var to=now.AddMilliseconds(1);if(from>=to)return;await api.Validate(snapshot.Owner,snapshot.Stamp);var zone=DesktopEnvironment.TimeZoneId();var first=await api.Window(snapshot.Stamp,from,to,zone);
		// Each hit is refetched at its due instant and kept only if the same item returns. Seen is
		// pruned and capped at 511 before adding, giving at most 512; entries drop the title, last
		// 24 hours past due and carry the showing epoch.
		foreach(var target in first){ var confirmed=(await api.Window(snapshot.Stamp,target.Due,target.Due.AddMilliseconds(1),zone)).SingleOrDefault(item=>CalendarNoticeApi.Same(item,target));if(confirmed==null)continue;await using(await storage.Lock("calendar-state")){var state=storage.Read<CalendarDesktopState>("state");if(state==null||state.Epoch!=snapshot.Epoch||!Current(state))return;if(!state.Seen.Any(item=>item.Target.Key==target.Key&&item.RetainUntil>now)){if(target.Due<clock().AddMinutes(-10))continue;await show(confirmed,state.Preview);var retained=state.Seen.Where(item=>item.RetainUntil>now).TakeLast(511).ToList();retained.Add(new CalendarDesktopSeen(confirmed with{Title=null},target.Due.AddHours(24),state.Epoch));storage.Write("state",state with{Seen=retained,Issue="",Heartbeat=clock()});}}}
		// LastScan becomes the sweep's start time; overlap with the next window is filtered by
		// Seen.
		await using(await storage.Lock("calendar-state")){var current=storage.Read<CalendarDesktopState>("state");if(current!=null&&current.Epoch==snapshot.Epoch&&Current(current))storage.Write("state",current with{LastScan=now,Zone=zone,Seen=[.. current.Seen.Where(item=>item.RetainUntil>now)],Issue="",Heartbeat=clock()});}
	}
	/// <summary>
	/// The URI epoch must match the Seen entry's epoch, not the state's current one, so toasts
	/// shown before a Restart still open while retained.
	/// </summary>
	internal async Task Activate(string uri)
	{
		var (epoch,key)=ActivationKey(uri);CalendarDesktopState state; CalendarDesktopTarget target;
		await using(await storage.Lock("calendar-state")){state=storage.Read<CalendarDesktopState>("state")??throw new DesktopFailure("calendar_target_unavailable");if(!Current(state))throw new DesktopFailure("calendar_target_unavailable");target=state.Seen.SingleOrDefault(item=>item.Target.Key==key&&item.Epoch==epoch&&item.RetainUntil>clock())?.Target??throw new DesktopFailure("calendar_target_unavailable");}
		using var api=new CalendarNoticeApi(readSession:readSession);await api.Validate(state.Owner,state.Stamp);if(!(await api.Window(state.Stamp,target.Due,target.Due.AddMilliseconds(1),target.TimeZone)).Any(item=>CalendarNoticeApi.Same(item,target)))throw new DesktopFailure("calendar_target_unavailable");
		// The epoch is rechecked because the server call ran outside the lock; the pending target
		// replaces any earlier one and expires in ten minutes.
		await using(await storage.Lock("calendar-state")){var current=storage.Read<CalendarDesktopState>("state");if(current?.Epoch!=state.Epoch||!Current(current))throw new DesktopFailure("calendar_target_unavailable");storage.Write("pending",new CalendarDesktopPending(state.Owner,state.Stamp,target,clock().AddMinutes(10)));}
		DesktopUpdates.LaunchOrFocus();
	}
	internal async Task<object?> Consume()
	{
		// Pending is removed before any check, so each activation is consumed once even when it
		// then fails; the stamp is compared again after the network calls.
		CalendarDesktopPending? pending;await using(await storage.Lock("calendar-state")){pending=storage.Read<CalendarDesktopPending>("pending");storage.Remove("pending");}if(pending==null)return null;if(pending.Expires<=clock()||pending.Stamp!=Stamp())throw new DesktopFailure("calendar_target_unavailable");using var api=new CalendarNoticeApi(readSession:readSession);await api.Validate(pending.Owner,pending.Stamp);var target=pending.Target;if(!(await api.Window(pending.Stamp,target.Due,target.Due.AddMilliseconds(1),target.TimeZone)).Any(item=>CalendarNoticeApi.Same(item,target)))throw new DesktopFailure("calendar_target_unavailable");if(pending.Stamp!=Stamp())throw new DesktopFailure("calendar_target_unavailable");return new{Owner=pending.Owner,Kind="calendar",Target=new{Resource=target.Resource,Item=target.Item,Key=target.Key,Occurrence=target.Occurrence,SourceRevision=target.SourceRevision,ReminderRevision=target.ReminderRevision,Start=target.Start.ToString("O"),TimeZone=target.TimeZone,AllDay=target.AllDay}};
	}
}

static class CalendarDesktopRuntime
{
	static string Launcher=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","JALTAREL","Mail","jaltarel-mail.exe");
	internal static void Register()
	{
		var command="\""+Launcher+"\" --calendar-activate \"%1\"";
		// Refuses to take over the protocol when its open command, compared case-insensitively, is
		// anything else.
		using(var existing=Registry.CurrentUser.OpenSubKey(@"Software\Classes\jaltarel-mail-calendar\shell\open\command")){var current=existing?.GetValue("") as string;if(current!=null&&!current.Equals(command,StringComparison.OrdinalIgnoreCase))throw new DesktopFailure("calendar_protocol_in_use");}
		DesktopUpdates.EnsureShortcut();
		// The empty "URL Protocol" value marks the class as a URL handler, and "%1" receives the
		// clicked URI.
		using var key=Registry.CurrentUser.CreateSubKey(@"Software\Classes\jaltarel-mail-calendar");key.SetValue("","URL:JALTAREL Mail calendar");key.SetValue("URL Protocol","");using var open=key.CreateSubKey(@"shell\open\command");open.SetValue("",command);
	}
	internal static void SetStartup(bool enabled)
	{
		// The Run value is written or deleted only when absent or already equal to this command;
		// deleting a missing value does not throw.
		using var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");var value="\""+Launcher+"\" --calendar-worker-start";if(key.GetValue("JALTAREL Mail calendar") is string current&&!current.Equals(value,StringComparison.OrdinalIgnoreCase))throw new DesktopFailure("calendar_startup_in_use");if(enabled)key.SetValue("JALTAREL Mail calendar",value);else key.DeleteValue("JALTAREL Mail calendar",false);
	}
	internal static void StartWorker(string epoch)
	{
		// The hidden helper gets the epoch as argument; disposing the handle leaves the process
		// running, and a null start throws calendar_worker_unavailable.
		var helper=DesktopUpdates.CurrentHelper();using var process=Process.Start(new ProcessStartInfo{FileName=helper,UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(helper)!,ArgumentList={"--calendar-worker",epoch}})??throw new DesktopFailure("calendar_worker_unavailable");
	}
}
