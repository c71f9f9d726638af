namespace Gardavex.Project
{
    /// <summary>
    /// Login levels. The windows and the groups they drive name the same level differently, so
    /// every name of one level shares its value: 0 is logged out, 1 is logged in, and 2 is the
    /// plain mode that some cells tell apart from logged out.
    /// </summary>
    public enum PrivilegeState
    {
        User = 0, Standard = 0, RESTRICTED = 0, normal = 0, Logout = 0, NotLogin = 0, LowLevel = 0,
        OPERATOR = 0, Operator = 0, NormalMode = 0,

        Admin = 1, Administrator = 1, ROOT = 1, omp = 1, Login = 1, AdminLogin = 1, HighLevel = 1,
        Super = 1, Supervisor = 1, ENGINNER = 1, EngineerMode = 1, Engineer = 1, EngineerModeRepeatOn = 1,

        Normal = 2, EngineerModeRepeatOff = 2
    }

    public class PrivilegeArg
    {
        public PrivilegeState state;
    }

    public interface ucPrivilege
    {
        void ChangePrivilege(PrivilegeArg arg);
    }
}
