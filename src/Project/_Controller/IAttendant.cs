namespace Gardavex.Project._Controller
{
    /// <summary>
    /// Hooks the flow runner calls around every task; false ends the environment as Fail.
    /// </summary>
    public interface IAttendant
    {
        bool BeforeRunTask(string dut_id, string task_name, BtApiHandle bt_api_handle);
        bool AfterRunTask(string dut_id, string task_name, int return_code, BtApiHandle bt_api_handle);
    }
}
