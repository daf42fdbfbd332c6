/*
 * Drives one failure case from start to finish as a coroutine and records each expectation with
 * Check. It checks the globe's server banner, then travels to a project. For the stopped and hung
 * cases it also signals the world server's process while the project loads. It then waits for the
 * problem to show and checks the dialog's text for that case, its buttons, Retry, Back to globe
 * and a second travel. The local Dialog and DialogButton functions share the buttons list, which
 * must be read again whenever a new dialog replaces the old one. Finish ends every path.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace Torlavex.Play {
public sealed partial class PlayerSelfTest : MonoBehaviour {
/// <summary>Makes a project's load fail in the way the failure case names, then checks the globe's
/// banner, the notice, the problem dialog's text and buttons, Retry, Back to globe and a second travel.</summary>
private IEnumerator FailureTest() {
	// Read once, so every branch below tests the same value.
	var failureCase=FailureCase;
	// When no hardware mouse exists, a virtual one is added so the later interface clicks have a
	// device to drive.
	mouse=Mouse.current ?? InputSystem.AddDevice<Mouse>();
	var director=bootstrap.Director;
	var globe=director.Interface;
	List<Button> buttons=null;
	// Re-read on every call, so each check sees the current Hud rather than one taken at the
	// start.
	Hud Dialog()=> bootstrap.Interface;
	// Reads buttons, which stays null until the dialog's buttons are queried, so this must not run
	// before then; with no match it returns null, and the is {} tests below skip that step.
	Button DialogButton(string text)=> buttons.FirstOrDefault(b=> b.text==text);
	// An unknown case still runs on: it matches no case in the switch and no later branch, so only
	// the shared checks run.
	Check(failureCase=="unreachable" || failureCase=="mapdata" || failureCase=="ruleset" || failureCase=="stopped" || failureCase=="hung" || failureCase=="stalled",$"the failure case \"{failureCase}\" is known");
	Check(director.Current==GameDirector.Mode.Globe,$"the app starts on the globe ({director.Current})");
	// The address is checked in the banner and in most cases' dialog details.
	var serverUrl=bootstrap.AuthorityConfigForChecks().BaseUrl;
	if(failureCase=="ruleset")
	{
		// the version dialog's music check needs sound and music on
		if(bootstrap.Controller is {} controller)controller.SoundOn=true;
		if(MusicPlayer.Current is {} music)music.On=true;
	}
	// With nothing answering at the server's address, the globe's banner names the server.
	if(failureCase=="unreachable")
	{
		yield return WaitFor(()=> globe.ServerBanner!=null,15f);
		Check(globe.ServerBanner?.Contains($"Can't reach the world server at {serverUrl}")==true,$"the globe shows the server banner ({globe.ServerBanner ?? "none"})");
		yield return Frames(10);
		yield return SaveWindow("failure-unreachable-banner");
	}
	else
	{
		// Other cases give the globe 120 frames before checking, so a banner that came late would
		// still be caught.
		yield return Frames(120);
		Check(globe.ServerBanner==null,$"the globe shows no server banner while the server runs ({globe.ServerBanner ?? "none"})");
	}
	// Stopped, hung and stalled travel to Kaiwiki Baseyard and the rest to Pacific Flight; for
	// example mapdata leaves both flags false and picks Pacific Flight, the map its dialog text
	// names.
	var killed=failureCase=="stopped" || failureCase=="hung";
	var otherProject=killed || failureCase=="stalled";
	var project=otherProject ? "Kaiwiki Baseyard" : "Pacific Flight";
	yield return ChooseProject(project);
	var start=Time.realtimeSinceStartup;
	// The stalled case uses the OfflineStartSeconds limit; killed cases replace theirs with 45 s
	// after the signal.
	var limit=failureCase=="stalled" ? OfflineStartSeconds : LevelColourPlantElevation;
	if(killed)
	{
		// Waiting for a loading step makes the signal land while the site is loading.
		yield return WaitFor(()=> LoadingStatus.Step!=null,OfflineStartSeconds);
		Check(LoadingStatus.Step!=null,$"the load of {project} starts ({LoadingStatus.Step})");
		// the world server is killed or stopped while the site loads
		var pidText=LaunchArguments.Value("-authorityPid");
		Check(int.TryParse(pidText,out _),$"the server's process id is given ({pidText})");
		if(int.TryParse(pidText,out var pid))
		{
			// STOP freezes the server process for the hung case, and KILL ends it for the stopped
			// case; exit code 0 means kill delivered the signal.
			var signal=failureCase=="hung" ? "STOP" : "KILL";
			Debug.Log($"SelfTest: kill -{signal} {pid}");
			using(var kill=Process.Start("/bin/kill",$"-{signal} {pid}"))
			{
				kill.WaitForExit();
				Check(kill.ExitCode==0,$"the server process {pid} got SIG{signal}");
			}
		}
		// The clock restarts at the signal, so waited measures from the signal rather than from
		// the choice.
		start=Time.realtimeSinceStartup;
		limit=45f;
	}
	yield return WaitFor(()=> director.ProblemShown!=null,limit);
	var waited=Time.realtimeSinceStartup-start;
	// One frame lets the interface show the problem before it is read.
	yield return null;
	// The failure shows at once: the dialog, or else the globe's notice.
	var shownTitle=Dialog()?.ProblemTitle ?? globe.PendingProblem;
	// Passes when no problem has been reported yet, or when the dialog title or the globe's
	// pending notice is already there.
	Check(director.ProblemShown==null || shownTitle!=null,$"the failure shows at once ({(Dialog()?.ProblemTitle!=null ? "dialog" : globe.PendingProblem!=null ? $"notice: {globe.PendingProblem}" : "nothing")})");
	if(globe.PendingProblem!=null)yield return SaveWindow($"failure-{failureCase}-notice");
	yield return WaitFor(()=> Dialog()?.ProblemTitle!=null,LevelColourPlantElevation);
	Check(Dialog()?.ProblemTitle!=null,$"a problem dialog appears within {limit:0} s ({waited:0.0} s): {Dialog()?.ProblemTitle ?? "none"}");
	// Everything after this reads the dialog, so without one the run finishes here.
	if(Dialog()?.ProblemTitle==null)
	{
		Finish();
		yield break;
	}
	var details=Dialog()?.ProblemDetails;
	Debug.Log($"SelfTest: the dialog says: {details.Replace('\n','|')}");
	Check(Dialog()?.ProblemTitle?.StartsWith($"Cannot open {project}")==true,$"the dialog names the project ({Dialog()?.ProblemTitle})");
	switch(failureCase)
	{
	case "stopped":
		Check(director.ProblemKind==SiteProblem.Unreachable,$"the problem is an unreachable server ({director.ProblemKind})");
		Check(details.Contains("The world server isn't running"),"the dialog says the world server is not running");
		Check(details.Contains(serverUrl),$"the details have the server address ({serverUrl})");
		break;
	case "hung":
		// A frozen process is accepted as either an unreachable server or a stuck load.
		Check(director.ProblemKind==SiteProblem.Unreachable || director.ProblemKind==SiteProblem.Stalled,$"the problem is a server that does not answer ({director.ProblemKind})");
		Check(details.Contains(serverUrl),$"the details have the server address ({serverUrl})");
		break;
	case "stalled":
		Check(director.ProblemKind==SiteProblem.Stalled,$"the load watchdog shows a stuck load ({director.ProblemKind})");
		// Measured from the project choice, since the start time is only reset for killed cases.
		Check(waited>=20f,$"the watchdog waited 20 s for the step ({waited:0.0} s after the choice)");
		Check(details.Contains("Loading stopped at the step \"Stalled by -testStallSite\""),"the details name the loading step that stopped");
		Check(details.Contains(serverUrl),$"the details have the server address ({serverUrl})");
		break;
	case "unreachable":
		Check(director.ProblemKind==SiteProblem.Unreachable,$"the problem is an unreachable server ({director.ProblemKind})");
		Check(details.Contains("The world server isn't running") && details.Contains($"{KitText.Folder(Application.platform)} folder"),$"the dialog says the world server is not running and to open Torlavexation from the {KitText.Folder(Application.platform)} folder");
		Check(details.Contains(serverUrl) && details.Contains("Cannot connect to destination host"),$"the details have the server address ({serverUrl}) and the connection error");
		break;
	case "mapdata":
		Check(director.ProblemKind==SiteProblem.MapsMismatch,$"the problem is out-of-date map data ({director.ProblemKind})");
		Check(details.Contains("Pacific Flight map doesn't match") && details.Contains("map data is out of date"),"the dialog says the map versions differ, with the fingerprints");
		break;
	case "ruleset":
		Check(director.ProblemKind==SiteProblem.RulesetMismatch,$"the problem is another ruleset ({director.ProblemKind})");
		// the app's own ruleset against the world server's
		var appRuleset=LaunchArguments.Value("-testRulesetVersion");
		string gap;
		switch(VersionGap.Compare(appRuleset,"pac-flight-272"))
		{
		case VersionGap.Direction.AppOlder:gap="older than the world server";break;
		case VersionGap.Direction.AppNewer:gap="newer than the world server";break;
		default:gap="different versions of the game rules";break;
		}
		Check(details.Contains(gap) && details.Contains($"plays ruleset {appRuleset}") && details.Contains("the world server plays pac-flight-272"),$"the dialog says the app is {gap}, with both rulesets");
		// When there is no link, the dialog must carry none and the link must not be the main
		// button; otherwise the details must contain it.
		var link=VersionGap.Text(appRuleset,"pac-flight-272",VersionGap.AppCopy.Current).LinkUrl;
		Check((link==null || details.Contains(link)) && Dialog()?.ProblemLink==link,$"the dialog links to {link ?? "nothing"} ({Dialog()?.ProblemLink ?? "no link"})");
		if(gap!="newer than the world server")Check((link==null ? Dialog()?.ProblemLinkIsMain!=true : Dialog()?.ProblemLinkIsMain==true) && details.Contains("Your world is safe"),"the update link is the main button when present, and the dialog says the world is safe");
		// Relies on the sound and music switched on before the travel.
		yield return MusicHeardOn("the version dialog");
		break;
	}
	Check(details.Contains($"Log: {Hud.LogPath}"),$"the dialog gives the log's path ({Hud.LogPath})");
	Check(director.Current==GameDirector.Mode.Globe,$"the app is back on the globe ({director.Current})");
	yield return Frames(20);
	yield return SaveWindow($"failure-{failureCase}-dialog");
	// Only elements with the dialog-button class count, taken from the dialog's own visual tree.
	buttons=Dialog().InterfaceRoot.panel.visualTree.Query<Button>(className:"dialog-button").ToList();
	// Phones and tablets must not offer Open log folder; other platforms must.
	Check(DialogButton("Copy details")!=null && (LoadingScreen.PhoneOrTablet ? DialogButton("Open log folder")==null : DialogButton("Open log folder")!=null) && DialogButton("Retry")!=null && DialogButton("Back to globe")!=null,$"the dialog has Copy details, {(LoadingScreen.PhoneOrTablet ? "no Open log folder" : "Open log folder")}, Retry and Back to globe ({string.Join(", ",buttons.Select(b=>b.text))})");
	if(DialogButton("Copy details") is {} copy)
	{
		yield return ClickInterface(copy);
		Check(Dialog()?.ProblemCopied==true,"Copy details copies the details");
	}
	// Only the unreachable case retries, because its server is still absent, so Retry must fail
	// again with a new dialog. If ProblemsShown was null, shown+1 is also null and the wait cannot
	// succeed.
	if(failureCase=="unreachable" && DialogButton("Retry") is {} retry)
	{
		var shown=Dialog()?.ProblemsShown;
		var failures=bootstrap.ConnectionFailures;
		var clicked=Time.realtimeSinceStartup;
		yield return ClickInterface(retry);
		yield return WaitFor(()=> Dialog()?.ProblemsShown==shown+1 && Dialog()?.ProblemTitle!=null && director.ProblemKind==SiteProblem.Unreachable,LevelColourPlantElevation);
		Check(Dialog()?.ProblemsShown==shown+1 && Dialog()?.ProblemTitle!=null && director.ProblemKind==SiteProblem.Unreachable,$"Retry closes the dialog and a new one comes within 30 s ({Time.realtimeSinceStartup-clicked:0.0} s, {director.ProblemKind})");
		// A higher failure count shows Retry made a new connection attempt rather than reopening
		// the old dialog.
		Check(bootstrap.ConnectionFailures>failures,$"Retry connects again (failed connections {failures} → {bootstrap.ConnectionFailures})");
		// The buttons belong to the new dialog now.
		buttons=Dialog().InterfaceRoot.panel.visualTree.Query<Button>(className:"dialog-button").ToList();
	}
	// The dialog's own buttons lie inside its window.
	if(DialogButton("Back to globe") is {} back)
	{
		var shownBefore=Dialog()?.ProblemsShown ?? 0;
		var window=Dialog().InterfaceRoot.panel.visualTree.worldBound;
		// A button is outside when its top-left corner or its bottom-right pixel (max minus one)
		// falls outside the window. For example, with a window right edge of 800, a button ending
		// at 800 tests 799 and passes. Buttons of zero width are skipped.
		var outside=buttons.Where(b=> b.ClassListContains("dialog-button") && b.worldBound.width>0 && (!window.Contains(b.worldBound.min) || !window.Contains(b.worldBound.max-Vector2.one))).Select(b=> $"{b.text} {b.worldBound}").ToList();
		Check(outside.Count==0,$"every dialog button shows inside the window {window} ({string.Join("; ",outside)})");
		yield return ClickInterface(back);
		Check(Dialog()?.ProblemTitle==null && director.Current==GameDirector.Mode.Globe,$"Back to globe closes the dialog on the globe (dialog \"{Dialog()?.ProblemTitle}\", view {director.Current})");
		// Eight real seconds give a dialog that reopens by itself time to appear; ProblemsShown
		// must not grow in that time.
		yield return new WaitForSecondsRealtime(8f);
		Check(Dialog()?.ProblemTitle==null && (Dialog()?.ProblemsShown ?? 0)<=shownBefore && director.Current==GameDirector.Mode.Globe,$"the dialog stays closed on the globe 8 s later (dialog \"{Dialog()?.ProblemTitle}\", shown {shownBefore} → {Dialog()?.ProblemsShown}, view {director.Current})");
	}
	// If Pacific Flight was mounted before the failed travel, it is built again.
	if(otherProject)
	{
		// The cases that travelled to the other project expect site pacific-flight to be rebuilt
		// with no loading step left.
		yield return WaitFor(()=> bootstrap.siteId=="pacific-flight" && LoadingStatus.Step==null,OfflineStartSeconds);
		Check(bootstrap.siteId=="pacific-flight" && LoadingStatus.Step==null,$"after the dialog, Pacific Flight is built again ({bootstrap.siteId})");
	}
	yield return LandingCardBack("after Back to globe");
	yield return SaveWindow($"failure-{failureCase}-card-back");
	// After a stalled load, choosing Pacific Flight again builds it.
	if(failureCase=="stalled")
	{
		yield return ChooseProject("Pacific Flight");
		// The stalled case then proves that a healthy travel still works, landing in site mode
		// with a world received.
		yield return WaitForLoad(()=> director.Current==GameDirector.Mode.Site && bootstrap.View?.World!=null);
		Check(director.Current==GameDirector.Mode.Site && bootstrap.siteId=="pacific-flight" && bootstrap.View?.World!=null,$"a second travel from the landing card lands on Pacific Flight ({director.Current}, {bootstrap.siteId}, world {(bootstrap.View?.World!=null ? "received" : "none")})");
	}
	// A second failing travel shows a new dialog that names the project again.
	else if(failureCase=="ruleset" || failureCase=="mapdata" || failureCase=="unreachable")
	{
		// The count taken before the travel lets the wait tell a new dialog from the one already
		// closed.
		var shown=Dialog()?.ProblemsShown ?? 0;
		yield return ChooseProject(project);
		yield return WaitFor(()=> (Dialog()?.ProblemsShown ?? 0)>shown && Dialog()?.ProblemTitle?.StartsWith($"Cannot open {project}")==true,OfflineStartSeconds);
		Check((Dialog()?.ProblemsShown ?? 0)>shown && Dialog()?.ProblemTitle?.StartsWith($"Cannot open {project}")==true,$"a second travel from the landing card starts and fails again with a dialog ({Dialog()?.ProblemTitle ?? "none"})");
		// Closes the second dialog the same way, querying its buttons fresh because it is a new
		// dialog.
		yield return ClickInterface(Dialog()?.InterfaceRoot.panel.visualTree.Query<Button>(className:"dialog-button").ToList().FirstOrDefault(b=> b.text=="Back to globe"));
		yield return LandingCardBack("after the second failed travel");
	}
	// Reached by every case that got a dialog, after its last check.
	Finish();
}
}
}
