/*
 * Declares two attendants that approve every task: both hooks return true without looking at the
 * device id, task name, return code or API handle.
 */
using System.Windows;
using Gardavex.Library;
using System.Collections.Concurrent;
using System.Windows.Interop;
using System.Windows.Threading;
using Gardavex.Project._Controller;

namespace Gardavex.Project
{
    /// <summary>
    /// Attendant1_1 and Attendant1_8 have identical bodies, so the choice between them makes no
    /// difference to what these hooks return.
    /// </summary>
    class Attendant1_1 : IAttendant
    {
        #region IAttendant Members

        public bool BeforeRunTask(string dut_id, string task_name, BtApiHandle bt_api_handle)
        {
            return true;
        }

        public bool AfterRunTask(string dut_id, string task_name, int return_code, BtApiHandle bt_api_handle)
        {
            return true;
        }

        #endregion
    }

    class Attendant1_8 : IAttendant
    {
        #region IAttendant Members

        public bool BeforeRunTask(string dut_id, string task_name, BtApiHandle bt_api_handle)
        {
            return true;
        }

        public bool AfterRunTask(string dut_id, string task_name, int return_code, BtApiHandle bt_api_handle)
        {
            return true;
        }

        #endregion
    }
}
