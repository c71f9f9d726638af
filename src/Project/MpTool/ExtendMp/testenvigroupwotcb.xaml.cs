/*
 * WPF control for a ten-station production test run. It maps the first ten child elements of the
 * settings XML environments node, in order, to ten TestCell controls. Each cell's enable flag and
 * barcode text are bound two-way to that XML, and its task, state and addresses are bound to
 * per-station data from ExtendMpFlowData. StartRunner saves the XML, locks the cells and runs
 * MpFlowRunner on a new thread; when the run ends, the cells unlock, barcode focus returns to the
 * first enabled cell, and in stress-test mode a one-shot timer starts the next run. Finishing a
 * barcode moves focus from cell to cell and can start a run after the last one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Xml;
using System.Windows.Data;
using Gardavex.Project.MpTool.UiSource;
using Gardavex.Project.Console;
using System.Windows.Threading;


namespace Gardavex.Project.MpTool.ExtendMp
{ 
    /// <summary>
	/// Interaction logic for TestEnviGroupWoTCB.xaml
	/// </summary>
    public partial class TestEnviGroupWoTCB : UserControl, INotifyPropertyChanged
	{
        MpFlowSettingDialog open_setting_window;
        FlowSettingFile flow_setting_file;
        UiBindingData ui_binding_data;
        ExtendMpFlowData mp_flow_data;
        MpFlowRunner mp_flow;
        public Dictionary<string, TestCell> test_cell_map = new Dictionary<string, TestCell>();
        private object lock_obj = new object() ;

        /// <summary>
        /// One-shot timer (AutoReset false), armed after each finished run only while stress
        /// testing; its Elapsed handler runs on a pool thread and calls StartRunner.
        /// </summary>
        private System.Timers.Timer	timers;
        /// <summary>
        /// Read in the Loaded handler, so it must be set before the control loads for a run to
        /// start right away.
        /// </summary>
        public bool IsLoadedThenStartRunner = false;
		
        public bool _SettingButtonVisable = false;
        public bool _StartButtonEnable = true; 
		public bool _IsUseBarCodeMode = true;
		public bool _IsBarCodeModeAutoStart = true;

        public TestEnviGroupWoTCB(MpFlowSettingDialog open_setting_window, FlowSettingFile flow_setting_file,UiBindingData ui_binding_data)
        {
            InitializeComponent();
			btnStart.DataContext = this;
			btnSetting.DataContext = this;

            this.flow_setting_file = flow_setting_file;
            this.ui_binding_data = ui_binding_data;
            this.open_setting_window = open_setting_window;
			// Both flags come from the BdAddressManager node of the settings XML; the readers
			// below give the rules.
			if (get_barcode_mode_statas()) { IsUseBarCodeMode = true; }
			else { IsUseBarCodeMode = false; }
			if (get_barcode_mode_auto_start()) { IsBarCodeModeAutoStart = true; }
			else { IsBarCodeModeAutoStart = false; }
            // Envis is filled by its field initializer before this body runs; the order here
            // decides that Envi1 takes the first XML environment, Envi2 the second, and so on.
            Envis[0] = Envi1;
            Envis[1] = Envi2;
            Envis[2] = Envi3;
            Envis[3] = Envi4;
            Envis[4] = Envi5;
            Envis[5] = Envi6;
            Envis[6] = Envi7;
            Envis[7] = Envi8;
            Envis[8] = Envi9;
            Envis[9] = Envi10;
        }

        TestCell[] Envis = new TestCell[10];

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // BindingXml must run first: it fills test_cell_map, whose keys create the per-station
            // data and drive the binding loop below.
            this.BindingXml();
			this.OtherBinding();
            mp_flow_data = new ExtendMpFlowData();
            mp_flow = new MpFlowRunner();
            mp_flow.attendant = new Attendant1_8();
            mp_flow.SetFlowSettingFile(flow_setting_file);
            mp_flow.MpResultSetter = mp_flow_data;
            this.DataContext = mp_flow_data;
            mp_flow_data.MpStartEvent += new Action<string>(mp_flow_data_MpStartEvent);
            mp_flow_data.MpStopEvent += new Action<string>(mp_flow_data_MpStopEvent);

            this.timers = new System.Timers.Timer();
            this.timers.AutoReset = false;
            this.timers.Elapsed += (sss, eee) =>
            {
                // Stopped first, so a run that re-arms the timer quickly keeps it armed.
                this.timers.Stop();
                if (ui_binding_data.IsStressTest == true)
                {
                    StartRunner();
                }
            };

            // Creates one data entry per station name, and the bindings below use the entry with
            // the same key as their source.
            mp_flow_data.CreateEnviList(test_cell_map.Keys);

            foreach (var envi in test_cell_map)
            {
                Binding binding_mp_task = new Binding("mp_task");
                binding_mp_task.Source = mp_flow_data.datas[envi.Key];
                envi.Value.SetBinding(TestCell.TestItemProperty, binding_mp_task);
                // The initial values are set after binding, so the cell shows them at once;
                // mp_state is not set here.
                mp_flow_data.datas[envi.Key].mp_task = "Ready";

                Binding binding_mp_state = new Binding("mp_state");
                binding_mp_state.Source = mp_flow_data.datas[envi.Key];
                envi.Value.SetBinding(TestCell.MpStateProperty, binding_mp_state);

                Binding binding_bd_addr = new Binding("bd_addr");
                binding_bd_addr.Source = mp_flow_data.datas[envi.Key];
                envi.Value.SetBinding(TestCell.BdAddrProperty, binding_bd_addr);
                mp_flow_data.datas[envi.Key].bd_addr = "";

                Binding binding_le_addr = new Binding("le_addr");
                binding_le_addr.Source = mp_flow_data.datas[envi.Key];
                envi.Value.SetBinding(TestCell.LeAddrProperty, binding_le_addr);
                mp_flow_data.datas[envi.Key].le_addr = "";
            }

            if (IsLoadedThenStartRunner)
            {
                // Waits 50 ms on the UI thread before the automatic start.
                System.Threading.Thread.Sleep(50);
                this.StartRunner();
            }
        }

        public void BindingXml()
        {
            XmlNode node_environment = flow_setting_file.environments;
            // Child elements only, so a comment among them is skipped.
            XmlNodeList envi_elements = node_environment.SelectNodes("*");

            //if files have more tlot cell than needed , select front ten cell ;
            if (envi_elements.Count < Envis.Length)
            {
                // Fewer than ten environment elements is an error; more are allowed and handled
                // below.
                throw new Exception(String.Format("\"{0}\" has no enough environment." , flow_setting_file.last_load_flow_setting_path));
            }

            // Cleared so that a second call rebuilds the map; Add throws if two of the first ten
            // elements share a tag name.
            this.test_cell_map.Clear();
            //Bing MP Test Item
			for( int i = 0 ; i < Envis.Length ; i++ ){
				test_cell_map.Add( envi_elements[i].Name , Envis[i] );
			}

			// Goes through all child elements; an eleventh one has no cell in the map and is kept
			// off, so the runner skips it.
			foreach (XmlNode xmlnode_envi in envi_elements) {
                if (!test_cell_map.ContainsKey(xmlnode_envi.Name)) { (xmlnode_envi as XmlElement).SetAttribute("IsEnable", bool.FalseString); continue; }
                // A missing IsEnable attribute is created as False so the binding has a source;
                // the two-way binding then writes toggles back into the XML, which StartRunner
                // saves.
                if (xmlnode_envi.Attributes["IsEnable"] == null) { (xmlnode_envi as XmlElement).SetAttribute("IsEnable", bool.FalseString); }
                XmlAttribute xmlattr_envi = xmlnode_envi.Attributes["IsEnable"];
                Binding xmlattr_envi_binding = new Binding("Value");
                xmlattr_envi_binding.Mode = BindingMode.TwoWay;
                xmlattr_envi_binding.Source = xmlattr_envi;
                xmlattr_envi_binding.Converter = new Library.WpfConverter.ObjectToBool(bool.TrueString, bool.FalseString);
                test_cell_map[xmlnode_envi.Name].SetBinding(TestCell.EnviEnableProperty, xmlattr_envi_binding);
            }

            this.show_xml_fw_info();
            //=======Bing Barcode ==========

            XmlNode node_bdaddr_manager_barcode = flow_setting_file.managers.SelectSingleNode("BdAddressManager/BarCode");
            // A settings file without BdAddressManager/BarCode under managers is rejected.
            if (node_bdaddr_manager_barcode == null)
            {
                throw new Exception(String.Format("\"{0}\" is no BdAddressManager/BarCode node." , flow_setting_file.last_load_flow_setting_path));
            }
            foreach (XmlNode node in node_bdaddr_manager_barcode.SelectNodes("*"))
            {
                string node_name = node.Name;
                // Each barcode child is named after a station; one for a station without a cell
                // is skipped.
                if (!test_cell_map.ContainsKey(node_name)) { continue; }
                // Two-way on InnerText, so a scanned or typed barcode is written into the
                // station's XML node.
                Binding binding_barcode = new Binding("InnerText");
                binding_barcode.Mode = BindingMode.TwoWay;
                binding_barcode.Source = node;
                test_cell_map[node_name].SetBinding(TestCell.BarCodeProperty, binding_barcode);
            }
        }

	    void show_xml_fw_info()
		{
			// Shows the first FlashBin path only when that node exists and the file is on disk;
			// otherwise the text is cleared.
			if (flow_setting_file.unified_input.SelectNodes("FlashBin")[0] == null) {
				this.mp_tcb1to8_xml_fw_info.Text = "";
				return;
			}

            string bin_path = flow_setting_file.unified_input.SelectNodes("FlashBin")[0].InnerText ;
			if( File.Exists( bin_path )){
				this.mp_tcb1to8_xml_fw_info.Text = "Firmware Path : \n" +bin_path ;
			}else{
				this.mp_tcb1to8_xml_fw_info.Text = "";
			}
		}

		public void OtherBinding()
		{
			// One binding instance is shared by all ten cells, so each cell's barcode visibility
			// follows IsUseBarCodeMode.
			Binding binding_is_barcode_mode = new Binding("IsUseBarCodeMode");
			binding_is_barcode_mode.Mode = BindingMode.TwoWay;
			binding_is_barcode_mode.Source = this;
			var IsBarCodeEnableBindingConverter = new TestEnviGroup.BarCodeEnableBindingConverter();

			foreach (var envi in Envis) {
				envi.SetBinding(TestCell.IsBarCodeVisibleProperty, binding_is_barcode_mode);

				// Barcode entry is recomputed through the converter whenever the cell's EnviEnable
				// or UiLock changes.
				var multibinding_envi_and_uilock = new MultiBinding();
                multibinding_envi_and_uilock.Bindings.Add(new Binding("EnviEnable") { Source = envi });
                multibinding_envi_and_uilock.Bindings.Add(new Binding("UiLock") { Source = envi });
                multibinding_envi_and_uilock.Converter = IsBarCodeEnableBindingConverter;
                multibinding_envi_and_uilock.Mode = BindingMode.OneWay;
                envi.SetBinding(TestCell.IsBarCodeEnableProperty, multibinding_envi_and_uilock);

                envi.BarCodeKeyinFinished += new Action<object>(envi_BarCodeKeyinFinished);
			}
		}

		void envi_BarCodeKeyinFinished(object sender)
		{
			bool catch_sender = false ;
			TestCell barcode_next_focus_target = null ;
			// Focus goes to the first enabled cell after the sender in Envis order: with cells 1,
			// 3 and 5 enabled, finishing 3 moves to 5, and finishing 5 finds none.
			foreach(var envi in Envis ){
				if(catch_sender == true && envi.IsBarCodeEnable){
					barcode_next_focus_target = envi ;
					break ;
				}

				if( (object)envi == sender){catch_sender = true;}
			}

			if(barcode_next_focus_target != null){
				barcode_next_focus_target.FocusBarCode();
			}
			else{
                // After the last enabled cell, the Start button takes focus, and a run starts when
                // auto-start is on.
                btnStart.Focus();
                if (IsBarCodeModeAutoStart)
                {
                    StartRunner();
                }
			}
		}

        void mp_flow_data_MpStartEvent(string envi_name)
        {
            // envi_name must be a key of test_cell_map, or the lookup throws KeyNotFoundException.
            this.test_cell_map[envi_name].TimerReset();
            this.test_cell_map[envi_name].TimerStart();
        }

        void mp_flow_data_MpStopEvent(string envi_name)
        {
            this.test_cell_map[envi_name].TimerPause();
        }

        public void UpdateAllTimer()
        {
            foreach (var cell in test_cell_map.Values)
            {
                cell.SyncTimer();
            }
        }

        public event Action<object> RunnerFinished ;
        public void StartRunner() 
		{
			// Order: mark every station START, persist the XML edits, lock the UI on the calling
			// thread, then start the worker thread.
			foreach( var data in mp_flow_data.datas.Values) { data.mp_state =  MpState.START ;}
            flow_setting_file.SaveSettingToFile();

			Action ThreadJob = () =>
			{
				// Run is called on this worker thread; the steps below follow its return.
				mp_flow.Run();
				SetUiUnlock();
				// Re-arms the one-shot timer with StressTestInterval milliseconds only if stress
				// testing is still on, so clearing IsStressTest stops the loop after the current
				// run.
				this.Dispatcher.BeginInvoke(new Action(()=>{
                    if (ui_binding_data.IsStressTest == true)
                    {
                        this.timers.Interval = ui_binding_data.StressTestInterval;
                        this.timers.Start();
                    }
                }));

                // Queued at Render priority on the application dispatcher; it focuses a barcode
                // box only in barcode mode.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsUseBarCodeMode)
                    {
                        FocusFirstBarCode();
                    }
                }), System.Windows.Threading.DispatcherPriority.Render);

                // Raised on the worker thread, possibly before the two queued actions above have
                // run.
                if (RunnerFinished != null) { RunnerFinished(this); }
			} ;
			SetUiLock();
			System.Threading.Thread thr = new System.Threading.Thread(new System.Threading.ThreadStart(ThreadJob));
			thr.Start();
		}
		
		private void btnStart_Click(object sender,RoutedEventArgs e)
        {
            this.StartRunner();
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

		public bool SettingButtonVisable
		{
			get { return _SettingButtonVisable ; }
			set
			{
				if (_SettingButtonVisable == value) { return; }
				_SettingButtonVisable = value;
				NotifyPropertyChanged("SettingButtonVisable");
			}
		}

		public bool StartButtonEnable {
			get { return _StartButtonEnable ; }
			set
			{
				if (_StartButtonEnable == value) { return; }
				_StartButtonEnable = value;
				NotifyPropertyChanged("StartButtonEnable");
			}
		}

		/// <summary>
		/// Sets IsRunning first and clears each cell's UiLock; SetUiUnlock does the reverse,
		/// setting UiLock back to true and IsRunning to false last.
		/// </summary>
		public void SetUiLock()
		{
			ui_binding_data.IsRunning = true;
			this.StartButtonEnable= false ;

			foreach(var cell in test_cell_map.Values)
			{
				cell.UiLock = false;
			}
		}

		public void SetUiUnlock()
		{
			this.StartButtonEnable = true;

			foreach(var cell in test_cell_map.Values)
			{
				cell.UiLock = true;
			}
			ui_binding_data.IsRunning = false;
		}

		public bool IsUseBarCodeMode
		{
			get { return _IsUseBarCodeMode ; }
			set
			{
				if (_IsUseBarCodeMode == value) { return; }
				_IsUseBarCodeMode = value;
				NotifyPropertyChanged("IsUseBarCodeMode");
			}
		}

		public bool IsBarCodeModeAutoStart
		{
			get { return _IsBarCodeModeAutoStart ; }
			set
			{
				if (_IsBarCodeModeAutoStart == value) { return; }
				_IsBarCodeModeAutoStart = value;
				NotifyPropertyChanged("IsBarCodeModeAutoStart");
			}
		}

		private void btnSetting_Click(object sender, RoutedEventArgs e)
		{
			// ShowDialog blocks until the dialog closes; the firmware text and both barcode flags
			// are then re-read from the XML.
			open_setting_window.ShowDialog();

            show_xml_fw_info();
			if( get_barcode_mode_statas() ){IsUseBarCodeMode = true;}
			else{IsUseBarCodeMode = false;}

			if( get_barcode_mode_auto_start() ){IsBarCodeModeAutoStart = true;}
			else{IsBarCodeModeAutoStart = false;}			
		}

		private bool get_barcode_mode_statas()
        {
			// Needs a BdAddressManager with a BT3AddressFromBarCode child; the text is lowercased,
			// so Yes or YES also count.
			string temp = flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BT3AddressFromBarCode")[0].InnerText.ToLower();
			return temp == "yes" ;
		}
        bool get_barcode_mode_auto_start(){
            // A missing BarCodeMode_AutoStart node means off, but BdAddressManager itself must
            // exist.
            if (flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BarCodeMode_AutoStart")[0] == null) { return false; }
			string temp = flow_setting_file.managers.SelectNodes("BdAddressManager")[0].SelectNodes("BarCodeMode_AutoStart")[0].InnerText.ToLower();
			return temp == "yes" ;
		}

        public void Login(PrivilegeArg p)
        {
            PrivilegeState privilege_arg = p.state;
            if (privilege_arg == PrivilegeState.ENGINNER) {
                SettingButtonVisable = true;
            } else if (privilege_arg == PrivilegeState.OPERATOR) {
                SettingButtonVisable = false;
            }
        }

		public void FocusFirstBarCode()
        {
			// The first pass calls FocusBarCode on every enabled cell; the second repeats the call
			// on the first enabled cell only, so that cell gets the last call.
			foreach(TestCell cell in Envis)
			{
				if(cell.IsBarCodeEnable == true)
				{
					cell.FocusBarCode();
				}
			}

		    foreach(TestCell cell in Envis)
		    {
			    if(cell.IsBarCodeEnable == true)
			    {
				    cell.FocusBarCode();
				    break ;
			    }
		    }
	    }
    }
}
