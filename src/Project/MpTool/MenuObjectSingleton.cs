namespace Gardavex.Project.MpTool
{
    public class MenuObjectSingleton
    {
        private static readonly MenuObjectSingleton _instance = new MenuObjectSingleton();
        /// <summary>
        /// Every read returns the same single instance.
        /// </summary>
        public static MenuObjectSingleton Inst { get { return _instance; } }

        /// <summary>
        /// Null until something assigns it.
        /// </summary>
        public MpFlowSettingDialog[] open_setting_window;
    }
}
