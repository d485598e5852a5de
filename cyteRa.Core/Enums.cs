/*
 * Declares six enumerations of outcome and choice values; none sets explicit numbers, so each
 * member's underlying value follows its declaration order starting at zero.
 */
namespace cyteRa.Core
{
    public enum PlayerCheckStatus { Available, InUse, Unknown }
    public enum HostCheckStatus { Reachable, NoHost, Unreachable }
    public enum InstallState { NotInstalled, Installed, UpdateAvailable, NoGame }
    public enum UninstallResult { Restored, NeedsSteamVerify }
    public enum GameMode { SinglePlayer, Multiplayer, DedicatedServer }
    public enum ProfileOrigin { Existing, MigratedFromBgSetIni, Generated }
}
