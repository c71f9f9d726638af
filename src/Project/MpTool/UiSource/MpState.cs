/*
 * Station progress states; Runing, Testing and START share Running's value.
 */
namespace Gardavex.Project.MpTool.UiSource
{
    public enum MpState
    {
        Standby,
        Opening,
        Running,
        Runing = Running,
        Testing = Running,
        START = Running,
        Pass,
        Fail
    }
}
