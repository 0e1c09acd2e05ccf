/*
 * Wraps the WinSparkle native library to check for application updates and hand the downloaded
 * installer off to Windows. The constructor wraps the host's callbacks as native delegates and
 * sets the registry location, signature key, version, feed, language and check interval. It then
 * registers the callbacks, and only after all of that calls win_sparkle_init. Automatic and Check
 * then drive the library, and Dispose runs cleanup at most once. The test flag moves settings to a
 * separate registry subkey, turns automatic checks off and makes every install attempt fail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
namespace Soltanix.App;
internal sealed class WindowsUpdater:IDisposable{
internal const string FeedUrl="https://evvalin.kr/soltanix/updates/windows/appcast.xml";
internal const string PublicKey="w7o2dNTKcJXxzszkISU87yUNGtqDtDiSl2bPQFJJbpE=";
/// <summary>
/// Delegates are held in fields so they stay reachable while native code keeps their function
/// pointers; a temporary delegate could be collected while WinSparkle still calls it.
/// </summary>
private readonly Native.Allow canShutdown;
private readonly Native.Notify shutdown;
private readonly Native.Notify error;
private readonly Native.Notify found;
private readonly Native.Notify current;
private readonly Native.Install install;
private bool initialized;
public WindowsUpdater(Func<bool> reserve,Action release,Action close,Action<string> status,bool test=false){
// Exceptions from status are swallowed here so a throwing handler cannot escape into the native
// caller.
Action<string> report=message=>{try{status(message);}catch{}};
// Answers 1 only when reserve returns true; false or an exception both give 0, which refuses the
// shutdown.
canShutdown=()=>{try{return reserve()?1:0;}catch{return 0;}};
shutdown=()=>{try{close();}catch{}};
error=()=>report("업데이트를 확인하지 못했습니다. 인터넷 연결을 확인하고 다시 시도하세요.");
found=()=>report("새 버전이 있습니다. 업데이트 창에서 내용을 확인하세요.");
current=()=>report("최신 버전을 사용하고 있습니다.");
// Accepts only an existing, fully qualified path ending in .exe (any case), and never in test
// mode. It starts the installer with fixed silent-install switches and returns 1 once the process
// starts. The Process object is disposed at once; this drops only the managed handle. Any failure
// calls release, reports a status message and returns -1.
install=path=>{try{if(test||!Path.IsPathFullyQualified(path)||!File.Exists(path)||!path.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Invalid signed installer");var start=new ProcessStartInfo(path){UseShellExecute=false};foreach(var arg in new[]{"/UPDATE=1","/SILENT","/SP-","/SUPPRESSMSGBOXES","/NORESTART","/LOG"})start.ArgumentList.Add(arg);using var process=Process.Start(start)??throw new IOException("Could not start installer");return 1;}catch{release();status("업데이트 설치를 시작하지 못했습니다. 다시 확인해 주세요.");return-1;}};
// Test runs keep WinSparkle state under their own subkey, so the real update settings are not
// touched.
Native.win_sparkle_set_registry_path(test?@"Software\EVVALIN\Soltanix\UpdateSmoke":@"Software\EVVALIN\Soltanix\Updates");
// A return other than 1 means the key was not accepted, and construction stops before init.
if(Native.win_sparkle_set_eddsa_public_key(PublicKey)!=1)throw new InvalidOperationException("업데이트 서명 키를 읽지 못했습니다.");
var version=typeof(WindowsUpdater).Assembly.GetName().Version!;Native.win_sparkle_set_app_details("EVVALIN","Soltanix",version.ToString(3));Native.win_sparkle_set_app_build_version(version.ToString(4));
// The check interval is 3600 seconds, one hour.
Native.win_sparkle_set_appcast_url(FeedUrl);Native.win_sparkle_set_lang("ko");Native.win_sparkle_set_update_check_interval(3600);
// Outside test mode, automatic checks are switched on only when no CheckForUpdates value exists
// yet, so a choice already stored is kept.
using var key=Registry.CurrentUser.OpenSubKey(@"Software\EVVALIN\Soltanix\Updates");if(test)Native.win_sparkle_set_automatic_check_for_updates(0);else if(key?.GetValue("CheckForUpdates")==null)Native.win_sparkle_set_automatic_check_for_updates(1);
Native.win_sparkle_set_can_shutdown_callback(canShutdown);Native.win_sparkle_set_shutdown_request_callback(shutdown);Native.win_sparkle_set_user_run_installer_callback(install);Native.win_sparkle_set_error_callback(error);Native.win_sparkle_set_did_find_update_callback(found);Native.win_sparkle_set_did_not_find_update_callback(current);
// Every setting and callback above is applied before init; initialized marks that cleanup is now
// owed.
Native.win_sparkle_init();initialized=true;}
/// <summary>
/// Maps the library's 0/nonzero flag to a bool and writes it back as 0 or 1.
/// </summary>
public bool Automatic{get=>Native.win_sparkle_get_automatic_check_for_updates()!=0;set=>Native.win_sparkle_set_automatic_check_for_updates(value?1:0);}
/// <summary>
/// interactive shows WinSparkle's own update window; otherwise the check runs silently and reports
/// through the callbacks.
/// </summary>
public void Check(bool interactive=true){if(interactive)Native.win_sparkle_check_update_with_ui();else Native.win_sparkle_check_update_without_ui();}
/// <summary>
/// Clearing the flag first means a second Dispose returns without calling cleanup again.
/// </summary>
public void Dispose(){if(!initialized)return;initialized=false;Native.win_sparkle_cleanup();}
private static class Native{
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]internal delegate int Allow();
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]internal delegate void Notify();
[UnmanagedFunctionPointer(CallingConvention.Cdecl,CharSet=CharSet.Unicode)]internal delegate int Install([MarshalAs(UnmanagedType.LPWStr)]string path);
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern void win_sparkle_init();
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern void win_sparkle_cleanup();
/// <summary>
/// Imports without CharSet marshal strings as ANSI; the ones marked Unicode pass wide strings.
/// </summary>
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern void win_sparkle_set_registry_path(string path);
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern int win_sparkle_set_eddsa_public_key(string key);
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl,CharSet=CharSet.Unicode)]internal static extern void win_sparkle_set_app_details(string company,string app,string version);
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl,CharSet=CharSet.Unicode)]internal static extern void win_sparkle_set_app_build_version(string version);
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern void win_sparkle_set_appcast_url(string url);
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern void win_sparkle_set_lang(string lang);
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern void win_sparkle_set_update_check_interval(int interval);
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern void win_sparkle_set_automatic_check_for_updates(int state);
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern int win_sparkle_get_automatic_check_for_updates();
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern void win_sparkle_set_can_shutdown_callback(Allow callback);
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern void win_sparkle_set_shutdown_request_callback(Notify callback);
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern void win_sparkle_set_user_run_installer_callback(Install callback);
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern void win_sparkle_set_error_callback(Notify callback);
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern void win_sparkle_set_did_find_update_callback(Notify callback);
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern void win_sparkle_set_did_not_find_update_callback(Notify callback);
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern void win_sparkle_check_update_with_ui();
[DllImport("WinSparkle.dll",CallingConvention=CallingConvention.Cdecl)]internal static extern void win_sparkle_check_update_without_ui();
}}
