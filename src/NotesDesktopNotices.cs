/*
 * Shows desktop reminders for notes that come due, and routes a click on a reminder back into the
 * app. Configure validates the credentials, stores a state record, registers the startup and
 * protocol entries and starts a worker. Run then loops, and Sweep turns due notes into toasts and
 * records them in the state's Seen list. A toast click reaches Activate, which leaves a
 * short-lived pending record that Consume hands over once. Each stored state carries a session
 * stamp and a worker epoch; any reader treats a stale stamp or a different epoch as inactive.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
namespace Mail.Desktop;
internal sealed class NotesDesktopNotices(CalendarNoticeState? storage = null,Func<string>? session=null,Func<DateTimeOffset>? clock=null){
readonly CalendarNoticeState storage=storage??new(null,"notes");
readonly Func<string> session=session??SessionVault.Read;
readonly Func<DateTimeOffset> clock=clock??(() => DateTimeOffset.UtcNow);
string Stamp()=>OrganizerFileExport.Stamp(session(),clock());
/// <summary>
/// A state counts as current only if its stamp equals the one built now from the session and clock;
/// a DesktopFailure while building it counts as not current.
/// </summary>
bool Current(NotesNoticeState state){
	try{return state.Stamp==Stamp();}
	catch(DesktopFailure){return false;}
}
static string Launcher=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","JALTAREL","Mail","jaltarel-mail.exe");
static void Startup(bool enabled){
	using var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
	const string name="JALTAREL Mail notes";
	var expected="\""+Launcher+"\" --notes-worker-start";
	// An existing Run value pointing elsewhere is left untouched and raises an error; when
	// disabling, a missing value is not an error.
	if(key.GetValue(name) is string value&&value!=expected)throw new DesktopFailure("notes_startup_in_use");
	if(enabled)key.SetValue(name,expected);else key.DeleteValue(name,false);
}
static void Register(){
	var expectedCommand="\""+Launcher+"\" --notes-activate \"%1\"";
	// Refuses to take over the protocol if another program's command is registered, checked before
	// any keys are written.
	using(var existing=Registry.CurrentUser.OpenSubKey(@"Software\Classes\jaltarel-mail-notes\shell\open\command")){if(existing?.GetValue("") is string value&&value!=expectedCommand)throw new DesktopFailure("notes_protocol_in_use");}
	DesktopUpdates.EnsureShortcut();
	using var root=Registry.CurrentUser.CreateSubKey(@"Software\Classes\jaltarel-mail-notes")!;
	root.SetValue("","URL:JALTAREL Mail notes");root.SetValue("URL Protocol","");
	using var command=root.CreateSubKey(@"shell\open\command")!;
	command.SetValue("",expectedCommand);
}
internal static (string Epoch,string Key) ActivationKey(string uri){
	// Only an exact URI of 32 hex characters of epoch and 64 hex characters of key passes;
	// uppercase, extra path parts or query strings are rejected.
	var match=Regex.Match(uri,@"\Ajaltarel-mail-notes://open/([a-f0-9]{32})/([a-f0-9]{64})\z");
	if(!match.Success)throw new DesktopFailure("notes_notice_invalid");
	return (match.Groups[1].Value,match.Groups[2].Value);
}
internal async Task<object?> Status(string owner){
	GoogleVault.Owner(owner);
	await using var locked=await storage.Lock();
	var state=storage.Read<NotesNoticeState>("state");
	// The state must belong to the asked-for owner and still match the session stamp; otherwise
	// Available is false and Issue is empty.
	var current=state!=null&&state.Owner==owner&&Current(state);
	var issue=current?state!.Issue:"";
	// A missing heartbeat, or one more than three minutes old, marks the worker as pending even
	// when no other issue is stored.
	if(current&&(state!.Heartbeat is not {} beat||clock()-beat>TimeSpan.FromMinutes(3)))issue="notes_worker_pending";
	// Notifications reads the stored Issue even when the state isn't current; with no state at all
	// it is true.
	return new{Available=current,Notifications=state?.Issue!="calendar_notifications_blocked",Issue=issue};
}
internal async Task<object?> Configure(JsonElement value){
	var owner=GoogleVault.Owner(value.GetProperty("owner").GetString());
	if(!value.GetProperty("enabled").GetBoolean()){await Disable(owner);return await Status(owner);}
	var user=GoogleVault.Owner(value.GetProperty("user").GetString());
	var token=value.GetProperty("token").GetString()!;
	if(!Regex.IsMatch(token,@"\A[A-Za-z0-9_-]{20,150}\z"))throw new DesktopFailure("notes_request_invalid");
	var stamp=Stamp();
	using var mail=new CalendarNoticeApi(null,session);
	await mail.Validate(owner,stamp);
	// A new record starts with an empty Seen list and no heartbeat, and From is set to now, so
	// only notes due after setup can trigger a toast.
	NotesNoticeState candidate=new(owner,stamp,user,token,Guid.NewGuid().ToString("N"),clock(),[],"",null);
	using var notes=new NotesNoticeApi();
	await notes.Validate(candidate);
	Register();
	// If the toast status isn't "0", nothing is stored and no worker starts.
	if(await CalendarToast.Invoke("status",null,null,"notes")!="0")return new{Available=false,Notifications=false,Issue="calendar_notifications_blocked"};
	await using(var locked=await storage.Lock()){
		// The session may have changed during the remote checks, so the stamp is compared again
		// under the lock.
		if(stamp!=Stamp())throw new DesktopFailure("notes_session_changed");
		var existing=storage.Read<NotesNoticeState>("state");
		// An existing current record for the same owner, user and token is kept, so its Seen list
		// and From survive a reconfigure.
		if(existing==null||existing.Owner!=owner||existing.User!=user||existing.Token!=token||!Current(existing))storage.Write("state",candidate);
	}
	Startup(true);
	await Restart();
	return await Status(owner);
}
internal async Task Disable(string? owner=null){
	await using(var locked=await storage.Lock()){
		var current=storage.Read<NotesNoticeState>("state");
		// A different owner's still-current state blocks the disable; a stale one is removed
		// whatever its owner.
		if(owner!=null&&current!=null&&current.Owner!=owner&&Current(current))throw new DesktopFailure("notes_session_changed");
		storage.Remove("state");storage.Remove("pending");
	}
	Startup(false);
	await CalendarToast.Invoke("clear",null,null,"notes");
}
internal async Task SessionChanged(){
	bool invalid;
	await using(var locked=await storage.Lock()){
		var current=storage.Read<NotesNoticeState>("state");
		invalid=current!=null&&!Current(current);
	}
	if(invalid)await Disable();
}
internal async Task Restart(){
	string? epoch=null;
	await using(var locked=await storage.Lock()){
		var current=storage.Read<NotesNoticeState>("state");
		// Writing a fresh epoch makes any running worker see a mismatch on its next poll and leave
		// its loop.
		if(current!=null&&Current(current)){epoch=Guid.NewGuid().ToString("N");storage.Write("state",current with{Epoch=epoch});}
	}
	if(epoch==null)return;
	var path=DesktopUpdates.CurrentHelper();
	using var process=Process.Start(new ProcessStartInfo(path){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(path)!,ArgumentList={"--notes-worker",epoch}})??throw new DesktopFailure("notes_worker_unavailable");
}
internal async Task<object?> Refresh(){
	await using var locked=await storage.Lock();
	var state=storage.Read<NotesNoticeState>("state");
	// Clearing the heartbeat makes Status report pending and makes the worker sweep on its next
	// five-second poll instead of waiting out the minute.
	if(state!=null&&Current(state))storage.Write("state",state with{Heartbeat=null});
	return null;
}
/// <summary>
/// For example, with from 10:00 and now 10:05, a note due at 10:03 qualifies, while one due at
/// 10:00 or 10:06 does not.
/// </summary>
internal static bool Eligible(NotesDue target,DateTimeOffset from,DateTimeOffset now,IEnumerable<NotesDue> seen)=>target.At>from&&target.At<=now&&target.At>=now.AddHours(-24)&&!seen.Any(n=>n.Key==target.Key);
internal async Task Sweep(NotesNoticeState snapshot,CalendarNoticeApi mail,NotesNoticeApi notes,Func<NotesDue,Task> show){
	await mail.Validate(snapshot.Owner,snapshot.Stamp);await notes.Validate(snapshot);
	var now=clock();
	foreach(var target in (await notes.Board(snapshot)).Where(n=>Eligible(n,snapshot.From,now,snapshot.Seen))){
		// The board is fetched again for each target, so a note removed since the first fetch is
		// skipped.
		if(!(await notes.Board(snapshot)).Contains(target))continue;
		await using var locked=await storage.Lock();
		var current=storage.Read<NotesNoticeState>("state");
		if(current?.Epoch!=snapshot.Epoch||!Current(current))continue;
		// Seen is checked again under the lock because another sweep may have shown this note
		// already; the toast is awaited while the lock is held.
		if(!current.Seen.Any(n=>n.Key==target.Key)){await show(target);
			// Entries 24 hours old or older are dropped and at most 510 are kept before the target
			// is added, so Seen holds at most 511 entries.
			storage.Write("state",current with{Seen=[..current.Seen.Where(n=>n.At>now.AddHours(-24)).TakeLast(510),target],Issue="",Heartbeat=now});
		}
	}
	await using(var locked=await storage.Lock()){
		var current=storage.Read<NotesNoticeState>("state");
		// From only moves forward, so a clock that steps back cannot reopen a window that was
		// already swept.
		if(current?.Epoch==snapshot.Epoch&&Current(current))storage.Write("state",current with{From=now>current.From?now:current.From,Heartbeat=now,Issue=""});
	}
}
internal async Task Run(string epoch){
	if(!Regex.IsMatch(epoch,@"\A[a-f0-9]{32}\z"))throw new DesktopFailure("notes_notice_invalid");
	// The named lock stays held for the whole loop.
	await using var worker=await storage.Lock("calendar-worker");
	using var mail=new CalendarNoticeApi(null,session);
	using var notes=new NotesNoticeApi();
	DateTimeOffset next=DateTimeOffset.MinValue;
	while(true){
		NotesNoticeState? state;
		await using(var locked=await storage.Lock()){state=storage.Read<NotesNoticeState>("state");if(state?.Epoch!=epoch||!Current(state))break;}
		// A sweep runs once a minute, or at once after Refresh has cleared the heartbeat.
		if(clock()>=next||state!.Heartbeat==null){
			try{await Sweep(state,mail,notes,t=>CalendarToast.Invoke("show",CalendarToast.Xml("jaltarel-mail-notes://open/"+epoch+"/"+t.Key,"Notes-Erinnerung","Eine Erinnerung in jaltarel Notes ist fällig."),t.Key,"notes"));}
			catch(Exception e) when(e is DesktopFailure or HttpRequestException or OperationCanceledException or IOException or JsonException or FormatException or InvalidOperationException or KeyNotFoundException){
				var issue=e is DesktopFailure failure?failure.Code:"notes_reminder_fetch_failed";
				// A changed session or a lost login ends the worker and removes all stored state,
				// rather than retrying.
				if(issue is "calendar_session_changed" or "notes_login_required"){await Disable();break;}
				await using var locked=await storage.Lock();
				var current=storage.Read<NotesNoticeState>("state");
				// The issue is written only while this worker's epoch is still stored; the
				// heartbeat is updated as well, so Status reports the error and not a pending
				// worker.
				if(current?.Epoch==epoch)storage.Write("state",current with{Issue=issue,Heartbeat=clock()});
				Trace.TraceWarning("Notes reminder worker: {0}",issue);
			}
			next=clock().AddMinutes(1);
		}
		await Task.Delay(TimeSpan.FromSeconds(5));
	}
}
internal async Task Activate(string uri){
	var (epoch,key)=ActivationKey(uri);
	NotesNoticeState state;
	NotesDue target;
	await using(var locked=await storage.Lock()){
		state=storage.Read<NotesNoticeState>("state")??throw new DesktopFailure("notes_target_unavailable");
		if(state.Epoch!=epoch||!Current(state))throw new DesktopFailure("notes_target_unavailable");
		// Only a note this epoch's worker showed within the last 24 hours can be opened.
		target=state.Seen.SingleOrDefault(n=>n.Key==key&&n.At>=clock().AddHours(-24))??throw new DesktopFailure("notes_target_unavailable");
	}
	using var mail=new CalendarNoticeApi(null,session);
	await mail.Validate(state.Owner,state.Stamp);
	using var notes=new NotesNoticeApi();
	await notes.Validate(state);
	if(!(await notes.Board(state)).Contains(target))throw new DesktopFailure("notes_target_unavailable");
	await using(var recheck=await storage.Lock()){
		var current=storage.Read<NotesNoticeState>("state");
		if(current?.Epoch!=epoch||!Current(current))throw new DesktopFailure("notes_target_unavailable");
		// The pending record expires ten minutes after the click.
		storage.Write("pending",new NotesPending(state.Owner,state.Stamp,state.User,target,clock().AddMinutes(10)));
	}
	DesktopUpdates.LaunchOrFocus();
}
internal async Task<object?> Consume(){
	NotesPending? pending;
	// The record is removed as soon as it is read, so each click is handed over at most once.
	await using(var locked=await storage.Lock()){pending=storage.Read<NotesPending>("pending");storage.Remove("pending");}
	// A pending record that has expired or comes from an earlier session stamp yields null, even
	// though it has already been removed.
	return pending==null||pending.Expires<clock()||pending.Stamp!=Stamp()?null:new{Owner=pending.Owner,type="notes",Target=new{id=pending.User,Note=pending.Target.Id,At=pending.Target.At.ToString("O")}};
}
}
