/*
 * Starts the tool kit. It shows a splash window on its own STA thread and reads the entrance
 * description XML. It then picks one entrance, either from the command-line name or from a chooser
 * dialog, loads that entrance's DLL by reflection and shows its Window as a modal dialog.
 * OnStartup waits until the splash has rendered, and the tool window's first render closes the
 * splash. When the tool window closes or any step throws, the finally block tears down the splash
 * thread and then the main dispatcher.
 */
using Gardavex.UI.View.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using Gardavex.Project;
using Gardavex.UI.XML;
using Gardavex.Utility;
using Gardavex.Library;
using Gardavex.Console;
using Gardavex.Project._Controller;
using System.Text.RegularExpressions;

namespace Gardavex.UI.View
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Filled from the executing assembly's file version in OnStartup and shown in the chooser
        /// caption and the tool window title.
        /// </summary>
        private string version = "";
        /// <summary>
        /// Holds the reflected tool window. It is assigned before that window's constructor runs,
        /// so the finally block can close it even when construction throws.
        /// </summary>
        private Window window = null;
        private StartUpPage start_up_page;
        /// <summary>
        /// Set before the splash thread starts and cleared by its ContentRendered handler, or by
        /// its catch when the splash fails; OnStartup spins on it, so the splash is on screen
        /// before any tool is chosen.
        /// </summary>
        private volatile bool isWatingStartPageCreating = false;
        /// <summary>
        /// Foreground STA thread that owns start_up_page and its dispatcher. As a foreground thread
        /// it keeps the process alive until the finally block shuts down its dispatcher and joins
        /// it.
        /// </summary>
        private Thread StartPageThread = null;

        /// <summary>
        /// Kept alongside the deserialized description because the chosen entrance's raw XML node
        /// is looked up by the same index under its document element.
        /// </summary>
        private XmlDocument xdoc;
        private XML.EntranceDescription _entrance_description;

        static void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            using (StreamWriter sw = File.AppendText("Gardavex.Tool.Kit.exe.log"))
            {
                sw.WriteLine(string.Format("\r\nException {0} {1}", System.DateTime.Now.ToLongTimeString(),
                    System.DateTime.Now.ToLongDateString()));
                sw.WriteLine("Current_DispatcherUnhandledException: \r\n" + e.Exception.ToString());
                sw.WriteLine("-------------------------------");
            }

            // Marking the exception handled keeps the application running after it is logged.
            e.Handled = true;
        }
        /// <summary>
        /// Only logs; UnhandledExceptionEventArgs offers no way to mark the exception handled.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            using (StreamWriter sw = File.AppendText("Gardavex.Tool.Kit.exe.log"))
            {
                sw.WriteLine(string.Format("\r\nException {0} {1}", System.DateTime.Now.ToLongTimeString(),
                    System.DateTime.Now.ToLongDateString()));
                sw.WriteLine("CurrentDomain_UnhandledException: \r\n" + e.ExceptionObject.ToString());
                sw.WriteLine("-------------------------------");
            }
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            try
            {
                // Create the startup window
                string current_path = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                // The result is not checked, so a bad path only shows a message and startup
                // continues.
                checkPathFormat(current_path);
                LoadEntranceDescription();
                OpenStartPageWindow();
                // Polls every 100 ms until the splash has rendered or failed.
                while (isWatingStartPageCreating) { Thread.Sleep(100); }
                // A null result is treated as an interactive start; otherwise the entrance is
                // found by matching its console_flag to the command name.
                ConsoleArgument cmd_args = ConsoleArgument.CreateConsoleObject(Environment.GetCommandLineArgs().Skip(1).ToArray());
                System.Diagnostics.FileVersionInfo version_info = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                version = version_info.FileVersion;
                
                int index = -1;
                if (cmd_args == null)
                {
                    HideWindowSafe(start_up_page);
                    index = SelectEntrance();
                    ShowWindowSafe(start_up_page);
                }
                else
                {
                    index = _entrance_description.entrance_infor.FindIndex(delegate(Gardavex.UI.XML.EntranceInfor ei) { return ei.console_flag == cmd_args.command_name; });
                }

                // SelectEntrance failed
                if (index < 0)
                {
                    // Only the command-line lookup can reach this, because SelectEntrance throws
                    // rather than return a negative index, so cmd_args is set here.
                    throw new Exception(String.Format("This console flag \"{0}\" is not in entrance description", cmd_args.command_name));
                }

                XML.EntranceInfor entrance_infor = _entrance_description.entrance_infor[index];
                // Assumes the document element's child nodes are in the same order as the
                // deserialized entrance list.
                System.Xml.XmlNode entrance_description_node = xdoc.DocumentElement.ChildNodes[index];
                                
                if (entrance_infor == null)
                {
                    throw new Exception(String.Format("Command name {0} is not found.", cmd_args.command_name));
                }

                // Load dll
                Type t_window = System.Reflection.Assembly.LoadFrom(entrance_infor.dll_path).GetType(entrance_infor.class_name);
                if (t_window == null)
                {
                    throw new Exception(String.Format("The type \"{0}\" is not exists.", entrance_infor.class_name));
                }

                if (!typeof(Window).IsAssignableFrom(t_window))
                {
                    throw new Exception(String.Format("The Window type \"{0}\" is not a WPF Window.", t_window.FullName));
                }
                // The instance is created without running any constructor. The console arguments
                // and XML node are then published to ApplicationAugument, and only after that does
                // the public parameterless constructor run on the same instance, so it can read
                // them. A type without such a constructor makes GetConstructor return null, and
                // the Invoke call throws into the catch.
                window = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t_window) as Window;
                ApplicationAugument.Inst.cmd_args = cmd_args;
                ApplicationAugument.Inst.current_entrance_description_node = entrance_description_node;
                t_window.GetConstructor(Type.EmptyTypes).Invoke(window, null);

                window.Icon = GetGardavexIcon();
                window.Title = entrance_infor.title + "-" + version;

                double ww = 0;
                double wh = 0;
                // A width in (0, 1] is a fraction of the primary working area; for example, 0.5 of
                // 1920 gives 960. A width above 1 is an absolute size, and 0 or a negative value
                // leaves ww at 0.
                if (0 < entrance_infor.Width && entrance_infor.Width <= 1)
                {
                    ww = Library.WpfScreen.Primary.WorkingArea.Width * entrance_infor.Width;
                }
                else if (entrance_infor.Width > 1)
                {
                    ww = entrance_infor.Width;
                }

                if (0 < entrance_infor.Height && entrance_infor.Height <= 1)
                {
                    wh = Library.WpfScreen.Primary.WorkingArea.Height * entrance_infor.Height;
                }
                else if (entrance_infor.Height > 1)
                {
                    wh = entrance_infor.Height;
                }

                // A zero dimension sizes to content on that axis. When both dimensions are given,
                // sizes already set by the window's own XAML (not NaN) are kept, and only unset
                // ones take ww or wh.
                if (entrance_infor.Width == 0 && entrance_infor.Height == 0)
                {
                    window.SizeToContent = SizeToContent.WidthAndHeight;
                }
                else if (entrance_infor.Width == 0)
                {
                    window.SizeToContent = SizeToContent.Width;
                    window.Height = wh;
                }
                else if (entrance_infor.Height == 0)
                {
                    window.Width = ww;
                    window.SizeToContent = SizeToContent.Height;
                }
                else
                {
                    if (Double.IsNaN(window.Width))
                    {
                        window.Width = ww;
                    }
                    if (Double.IsNaN(window.Height))
                    {
                        window.Height = wh;
                    }
                    window.SizeToContent = SizeToContent.Manual;
                }
                window.ContentRendered += new EventHandler(Window_ContentRendered);

                // Blocks until the tool window is closed; the finally block then tears down the
                // splash thread and the application.
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                Thread.Sleep(100);
                MessageBox.Show(ex.Message + "\n" + ex.StackTrace);
            }
            finally
            {
                // The splash window is closed on its own thread, and that thread's dispatcher is
                // shut down so Dispatcher.Run in ThreadStartingStartPage returns. The thread is
                // then joined.
                if (StartPageThread != null && StartPageThread.IsAlive)
                {
                    Thread.Sleep(100);
                    CloseWindowSafe(start_up_page);
                    Thread.Sleep(100);
                    System.Windows.Threading.Dispatcher.FromThread(StartPageThread).InvokeShutdown();
                    Thread.Sleep(100);
                    StartPageThread.Join();
                }

                if (window != null)
                {
                    window.Close();
                }

                try
                {
                    Current.Dispatcher.InvokeShutdown();
                }
                catch
                {

                }
            }
        }
        private bool checkPathFormat(string path)
        {
            if (path.Length > 180)
            {
                MessageBox.Show("Length of tool path is larger than 180 chars.");
                return false;
            }

            // The character class lists the allowed characters: ASCII letters, digits, whitespace
            // and a set of punctuation. Any run of other characters, such as accented letters,
            // matches and makes the path invalid.
            string pattern_path = "[^a-zA-Z0-9_\\-:\\\\\\.\\!#\\$%&’\\(\\)\\+\\,;=@\\[\\]\\^`\\{\\}\\~\\s]+";
            if (Regex.IsMatch(path, pattern_path))
            {
                MessageBox.Show("Folder path is invalid. Please don't use Non-English characters in the folder path.");
                return false;
            }
            return true;
        }
        private void LoadEntranceDescription()
        {
            if (!File.Exists(XML.EntranceDescription.ENTRANCE_DESCRIPTION_FILE_NAME))
            {
                throw new Exception("There is no XML file");
            }

            xdoc = new XmlDocument();
            xdoc.Load(XML.EntranceDescription.ENTRANCE_DESCRIPTION_FILE_NAME);
            // Deserializes from the already loaded document, so xdoc and _entrance_description
            // describe the same file contents.
            _entrance_description = XmlSerializeHelper.Deserialize<XML.EntranceDescription>(xdoc, "EntranceDescription");
            if (_entrance_description.entrance_infor.Count == 0)
            {
                throw new Exception("There is no entrance in XML");
            }
        }
        private void OpenStartPageWindow()
        {
            StartPageThread = new Thread(ThreadStartingStartPage);
            StartPageThread.SetApartmentState(ApartmentState.STA);
            StartPageThread.IsBackground = false;
            // Set before Start so OnStartup's wait loop cannot read false before the splash thread
            // has run.
            isWatingStartPageCreating = true;
            StartPageThread.Start();
        }
        public int SelectEntrance()
        {
            int index = 0;

            List<OptionalMessageBox.OptionInfo> option_list = new List<OptionalMessageBox.OptionInfo>();

            // Console-only entrances are left out of the chooser, and each option keeps its
            // entrance index. For example, if entrance 0 is console-only, a dialog result of 0
            // maps back to entrance 1.
            for (int i = 0; i < _entrance_description.entrance_infor.Count; i++)
            {
                if (_entrance_description.entrance_infor[i].is_console_only == false)
                {
                    OptionalMessageBox.OptionInfo o = new OptionalMessageBox.OptionInfo
                    {
                        Index = i,
                        Name = _entrance_description.entrance_infor[i].title,
                        Group = _entrance_description.entrance_infor[i].group
                    };
                    option_list.Add(o);
                }
            }

            index = OptionalMessageBox.Show("Please choose which tool you want to open", "Gardavex Tool Kit - V" + version, option_list.ToArray());
            if (index == -1)
            {
                throw new Exception("Please select a tool entrance");
            }

            return option_list[index].Index;
        }
        private static System.Windows.Media.Imaging.BitmapSource GetGardavexIcon()
        {
            return System.Windows.Media.Imaging.BitmapDecoder.Create(
                new Uri("pack://application:,,,/Resources/Gardavex.png"),
                System.Windows.Media.Imaging.BitmapCreateOptions.None,
                System.Windows.Media.Imaging.BitmapCacheOption.None).Frames[0];
        }
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Topmost is set and cleared around Activate to bring the tool window to the front
            // once, without keeping it above other windows.
            window.Topmost = true;
            CloseWindowSafe(start_up_page);

            double width = window.ActualWidth;
            double height = window.ActualHeight;

            if (window.WindowStartupLocation != WindowStartupLocation.Manual)
            {
                // Centers the window on the primary working area from its rendered size; for
                // example, height 600 in a 1040 working area gives Top 220. A Manual startup
                // location is left as it is.
                window.Top = (Library.WpfScreen.Primary.WorkingArea.Height - height) / 2;
                window.Left = (Library.WpfScreen.Primary.WorkingArea.Width - width) / 2;
            }

            if (window.SizeToContent != SizeToContent.Manual)
            {
                // Freezes the size measured from content into a fixed Width and Height and
                // switches to Manual, so later content changes no longer resize the window.
                window.Width = width;
                window.Height = height;
                window.SizeToContent = SizeToContent.Manual;
            }
            window.Activate();
            window.Topmost = false;
        }
        void CloseWindowSafe(Window w)
        {
            // start_up_page belongs to the splash thread, so calls from the main thread go through
            // a synchronous Invoke, as in the Show and Hide helpers below.
            if (w.Dispatcher.CheckAccess())
            {
                w.Close();
                return;
            }
            w.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(w.Close));
        }
        void ShowWindowSafe(Window w)
        {
            if (w.Dispatcher.CheckAccess())
            {
                w.Show();
                return;
            }
            w.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => { w.Show(); }));
        }
        void HideWindowSafe(Window w)
        {
            if (w.Dispatcher.CheckAccess())
            {
                w.Hide();
                return;
            }
            w.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() => { w.Hide(); }));
        }
        private void ThreadStartingStartPage()
        {
            try
            {
                start_up_page = new StartUpPage();
                start_up_page.ContentRendered += s_Loaded;
                // ShowDialog runs a modal loop until the splash is closed. Dispatcher.Run then
                // keeps this thread's dispatcher alive until InvokeShutdown is called from
                // OnStartup's finally block.
                start_up_page.ShowDialog();
                System.Windows.Threading.Dispatcher.Run();
            }
            catch
            {
                // On failure the wait flag is cleared so OnStartup stops spinning, and the main
                // dispatcher is asked to shut down.
                isWatingStartPageCreating = false;
                if (start_up_page != null) start_up_page.Close();
                Current.Dispatcher.InvokeShutdown();
            }

        }

        private void s_Loaded(object sender, EventArgs e)
        {
            // Wired to ContentRendered, not Loaded, so the wait ends only after the splash has
            // actually drawn.
            isWatingStartPageCreating = false;
        }
    }
}
