/*
 * Runs the launcher once from the game folder. It opens bgset.ini there, loads the launcher
 * settings and the current player profile, then acts on the first argument: a console report, a
 * dialog, a network check or sync, an update check, an adapter listing, or a dedicated server
 * start. Every verb that completes shares one ending: the host and profile go back into bgset.ini
 * through LegacyBridge, and the settings are saved. Changes made by a dialog or a verb, such as a
 * switched profile, a chosen adapter, the update-check time or the server settings, persist that
 * way. An unknown verb returns 2 and a ProfileStoreException returns 1, and neither writes
 * anything. ServerArguments is internal so the tests can check the server command line directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using cyteRa.Core;

namespace cyteRa;

/// <summary>
/// The launcher's start. It runs from the game folder: takes over bgset.ini, loads the profile
/// and the settings, does the job the verb names, and writes bgset.ini and the settings back.
/// </summary>
internal static class Program
{
    /// <summary>The port of the host's LAN service; the stand-in in stubs/bgt5lms listens on it by default.</summary>
    private const int ServicePort = 28950;

    /// <summary>The LAN service program; hostmode is offered when it lies in the game folder.</summary>
    private const string LanServiceProgram = "bgt5lms.exe";

    /// <summary>
    /// STAThread is needed because the change-id, import and server verbs show Windows Forms
    /// dialogs on this thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // The current directory is taken as the game folder, so the launcher must be started from
        // there; bgset.ini, the LAN service and BlackOpsMP.exe are all looked up relative to it.
        string gameDirectory = Environment.CurrentDirectory;
        var ini = new BgSetIni(Path.Combine(gameDirectory, "bgset.ini"));
        try
        {
            var store = new ProfileStore(ProfileStore.DefaultRoot);
            var settingsStore = new LauncherSettingsStore(store.Root);
            LauncherSettings settings = settingsStore.Load(ini);
            // The profile variable may be replaced by a verb below, and whatever it holds at the
            // end is what gets written to bgset.ini; origin is only printed by the case with no
            // verb.
            PlayerProfile profile = ProfileStartup.LoadOrCreate(store, ini, out ProfileOrigin origin);
            // Only the dialogs need a display.
            if (args.FirstOrDefault() is "change-id" or "import" or "server")
            {
                Application.EnableVisualStyles();
            }

            switch (args.FirstOrDefault())
            {
                // With no verb the launcher only reports the profile, and it looks for an update
                // when UpdateCheck.IsDue accepts the stored last-check time; CheckForUpdate also
                // stamps LastUpdateCheck.
                case null:
                    Console.WriteLine($"PlayerID {profile.PlayerId}, nickname {profile.Nickname} ({origin})");
                    if (UpdateCheck.IsDue(settings.LastUpdateCheck, DateTime.UtcNow))
                    {
                        CheckForUpdate(settings, UpdateCheck.FeedUrl);
                    }
                    break;
                case "change-id":
                    using (var dialog = new ChangePlayerIdDialog(store, profile, profile.Nickname))
                    {
                        // Only an OK result replaces profile; a cancelled dialog leaves the loaded
                        // profile, which is still written back at the end.
                        if (dialog.ShowDialog() == DialogResult.OK)
                        {
                            profile = dialog.SelectedProfile!;
                            Console.WriteLine($"Switched to PlayerID {profile.PlayerId}.");
                        }
                    }
                    break;
                case "import":
                    using (var dialog = new ImportProfileDialog(store, profile))
                    {
                        // An optional folder argument starts a scan before the dialog shows, so
                        // the dialog opens on that folder's results.
                        if (args.Length > 1)
                        {
                            dialog.ShowScan(args[1]);
                        }
                        if (dialog.ShowDialog() == DialogResult.OK)
                        {
                            profile = dialog.ImportedProfile!;
                            Console.WriteLine($"Imported PlayerID {profile.PlayerId} with {dialog.ImportedFileCount} files.");
                        }
                    }
                    break;
                case "server":
                    RunServer(settings, gameDirectory);
                    break;
                case "check-id":
                    // The async check is waited on synchronously; any status other than Available
                    // or InUse is reported as no answer from the service.
                    PlayerCheckResult check = PlayerCheck.CheckAsync(settings.Host, ServicePort, profile.PlayerId, PlayerCheck.DefaultTimeout).GetAwaiter().GetResult();
                    Console.WriteLine(check.Status switch
                    {
                        PlayerCheckStatus.Available => $"PlayerID {profile.PlayerId} is free on {settings.Host}.",
                        PlayerCheckStatus.InUse => $"PlayerID {profile.PlayerId} is in use by {check.OwnerNickname} from {check.OwnerAddress}.",
                        _ => $"Couldn't check PlayerID {profile.PlayerId}: no answer from the LAN service on '{settings.Host}'.",
                    });
                    break;
                case "sync":
                case "pull":
                    // 'sync' pushes and pulls, while 'pull' only pulls; both are waited on
                    // synchronously. The report is read in order: first unreachable or no sync
                    // offered, then an error, otherwise the counts.
                    SyncReport report = (args[0] == "sync" ? ProfileSync.PushAndPullAsync(settings.Host, ServicePort, store, profile.PlayerId, ProfileSync.DefaultTimeout)
                        : ProfileSync.PullAsync(settings.Host, ServicePort, store, profile.PlayerId, ProfileSync.DefaultTimeout)).GetAwaiter().GetResult();
                    Console.WriteLine(!report.Available ? $"The host '{settings.Host}' can't be reached or offers no sync."
                        : report.Error != null ? "Sync failed: " + report.Error
                        : $"Sent {report.Sent} files, received {report.Received}.");
                    break;
                case "update":
                    CheckForUpdate(settings, args.Length > 1 ? args[1] : UpdateCheck.FeedUrl);
                    break;
                case "adapters":
                    List<AddressCandidate> adapters = LocalNetwork.ListAdapters();
                    // A second argument becomes the stored adapter choice, so it is saved with the
                    // settings and used later by the server verb; the adapter that Choose picks is
                    // marked with a star in the list.
                    if (args.Length > 1)
                    {
                        settings.AdapterAddress = args[1];
                    }
                    AddressCandidate chosen = LocalNetwork.Choose(adapters, settings.AdapterAddress);
                    foreach (AddressCandidate adapter in adapters)
                    {
                        Console.WriteLine($"{(adapter == chosen ? "*" : " ")} {adapter.Address,-15} mask {adapter.Mask,-15} broadcast {adapter.Broadcast,-15} {adapter.Name}"
                            + (adapter.HasGateway ? ", gateway" : "") + (adapter.IsVirtual ? ", virtual" : ""));
                    }
                    break;
                default:
                    Console.Error.WriteLine("Verbs: change-id, import [folder], server, check-id, sync, pull, update [feed URL], adapters [address]");
                    // Returning here skips writing bgset.ini and the settings.
                    return 2;
            }

            // A failed write is only reported: the settings are still saved and the exit code
            // stays 0.
            if (!LegacyBridge.TryWrite(ini, settings.Host, profile, out string failedKey, out int win32Error))
            {
                Console.Error.WriteLine($"Can't write {failedKey} to {ini.Path} (error {win32Error}).");
            }
            settingsStore.Save(settings);
            return 0;
        }
        catch (ProfileStoreException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// A null feed means the fetch failed, and a feed with no Latest means there is no release yet;
    /// only otherwise are the versions compared. The last-check time is stamped on every call, even
    /// when the fetch failed.
    /// </summary>
    private static void CheckForUpdate(LauncherSettings settings, string url)
    {
        Version current = typeof(Program).Assembly.GetName().Version;
        UpdateFeed? feed = UpdateCheck.FetchAsync(url, current, UpdateCheck.DefaultTimeout).GetAwaiter().GetResult();
        Console.WriteLine(feed == null ? "Couldn't check for updates."
            : feed.Latest == null ? "No release yet."
            : UpdateCheck.IsNewer(feed.Latest, current) ? $"cyteRa {feed.Latest} is out: {UpdateCheck.ProjectPage}"
            : $"cyteRa {current} is up to date.");
        settings.LastUpdateCheck = UpdateCheck.FormatTime(DateTime.UtcNow);
    }

    /// <summary>
    /// The dialog works on settings.DedicatedServer. Hostmode is offered only when bgt5lms.exe
    /// exists in the game folder, and the last argument is true when no Host is set. A cancelled
    /// dialog starts nothing, but Main still saves the settings afterwards.
    /// </summary>
    private static void RunServer(LauncherSettings settings, string gameDirectory)
    {
        string lanService = Path.Combine(gameDirectory, LanServiceProgram);
        using var dialog = new DedicatedServerDialog(settings.DedicatedServer, gameDirectory, File.Exists(lanService), string.IsNullOrEmpty(settings.Host));
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }
        try
        {
            if (dialog.StartHostmode)
            {
                // The LAN service is started before the game server and is not waited for.
                Process.Start(new ProcessStartInfo(lanService) { UseShellExecute = false, WorkingDirectory = gameDirectory });
            }

            // Choose may give null, which the ?. handles; the address is then null and net_ip is
            // left off the command line.
            AddressCandidate adapter = LocalNetwork.Choose(LocalNetwork.ListAdapters(), settings.AdapterAddress);
            string arguments = ServerArguments(settings.DedicatedServer, adapter?.Address.ToString(), gameDirectory);
            Console.WriteLine("Starting BlackOpsMP.exe " + arguments);
            Process.Start(new ProcessStartInfo(Path.Combine(gameDirectory, "BlackOpsMP.exe"), arguments) { UseShellExecute = false, WorkingDirectory = gameDirectory });
        }
        catch (Win32Exception e)
        {
            // The settings are still saved when the server can't be started.
            Console.Error.WriteLine("Can't start the server: " + e.Message);
        }
    }

    /// <summary>
    /// The dedicated server's command line: bound to the adapter's address and the port, with the
    /// generated settings or the own main\server.cfg, and map_rotate unless that config starts a map.
    /// </summary>
    internal static string ServerArguments(DedicatedServerSettings settings, string? address, string gameDirectory)
    {
        var parts = new List<string> { "+set dedicated 1" };
        if (address != null)
        {
            parts.Add("+set net_ip " + address);
        }
        parts.Add("+set net_port " + settings.Port);
        if (settings.OwnConfig)
        {
            parts.Add("+exec server.cfg");
        }
        else
        {
            // The generated settings get only the map codes that ServerCatalog finds installed in
            // the game folder.
            IEnumerable<string> installed = ServerCatalog.InstalledMaps(gameDirectory).Select(m => m.Code);
            parts.AddRange(DedicatedServerConfig.Build(settings, installed).Select(p => $"+set {p.Key} \"{p.Value}\""));
        }
        // map_rotate is always added for generated settings. For an own config it is added only
        // when OwnConfigCheck finds no map start, and a missing server.cfg counts as none, so
        // map_rotate is added then too.
        if (!settings.OwnConfig || !OwnConfigCheck.Run(gameDirectory).StartsMap)
        {
            parts.Add("+map_rotate");
        }
        return string.Join(" ", parts);
    }
}
