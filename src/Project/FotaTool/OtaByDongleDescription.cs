/*
 * Settings model for updating devices through a dongle, read from and written to XML through
 * XmlSerializer attributes, plus a per-cell runtime state object. OtaByDongleDescription groups
 * several UpdateItem entries (each a string input with an update flag and a description), scan
 * limits, final actions, a cell layout element and the dongle port. Each property setter returns
 * early when the new value equals the old one. Otherwise it raises PropertyChanged with the
 * property's own name, so bound views refresh only on real changes.
 * OtaByDongleToolCellBindaingData pairs a cell's XML data with its barcode address, port, test
 * result and running flags.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Gardavex.Project.FotaTool
{
	public class OtaByDongleDescription : INotifyPropertyChanged
	{
		private bool _IsEngeneerMode;
		/// <summary>
		/// XmlIgnore keeps this mode out of the saved file, so it is false after every load.
		/// </summary>
		[XmlIgnore]
		public bool IsEngeneerMode
		{
			get { return _IsEngeneerMode; }
			set
			{
				if (_IsEngeneerMode == value) { return; }
				_IsEngeneerMode = value;
				NotifyPropertyChanged("IsEngeneerMode");
			}
		}

		private UpdateItem _ota_package_bin;
		/// <summary>
		/// The attributes fix the element names, so renaming a property keeps old files readable;
		/// the file system entry is stored as OTA_FileSystemBin.
		/// </summary>
		[XmlElement("OTA_Package_Bin")]
		public UpdateItem ota_package_bin
		{
			get { return _ota_package_bin; }
			set
			{
				// UpdateItem defines no equality of its own, so this compares references:
				// assigning a different instance with the same contents still raises the event.
				if (_ota_package_bin == value) { return; }
				_ota_package_bin = value;
				NotifyPropertyChanged("ota_package_bin");
			}
		}

		private UpdateItem _rofs_bin;
		[XmlElement("OTA_FileSystemBin")]
		public UpdateItem ota_file_system_bin
		{
			get { return _rofs_bin; }
			set
			{
				if (_rofs_bin == value) { return; }
				_rofs_bin = value;
				NotifyPropertyChanged("ota_file_system_bin");
			}
		}

		private UpdateItem _nvr;
		[XmlElement("Nvr")]
		public UpdateItem nvr
		{
			get { return _nvr; }
			set
			{
				if (_nvr == value) { return; }
				_nvr = value;
				NotifyPropertyChanged("nvr");
			}
		}

		private UpdateItem _dev_name;
		[XmlElement("DevName")]
		public UpdateItem DevName
		{
			get { return _dev_name; }
			set
			{
				if (_dev_name == value) { return; }
				_dev_name = value;
				NotifyPropertyChanged("DevName");
			}
		}

		private UpdateItem _filter_dev_name;
		[XmlElement("FilterDevName")]
		public UpdateItem FilterDevName
		{
			get { return _filter_dev_name; }
			set
			{
				if (_filter_dev_name == value) { return; }
				_filter_dev_name = value;
				NotifyPropertyChanged("FilterDevName");
			}
		}

		private UpdateItem _pre_version;
		[XmlElement("PreVersion")]
		public UpdateItem PreVersion
		{
			get { return _pre_version; }
			set
			{
				if (_pre_version == value) { return; }
				_pre_version = value;
				NotifyPropertyChanged("PreVersion");
			}
		}

		private UpdateItem _post_version;
		[XmlElement("PostVersion")]
		public UpdateItem PostVersion
		{
			get { return _post_version; }
			set
			{
				if (_post_version == value) { return; }
				_post_version = value;
				NotifyPropertyChanged("PostVersion");
			}
		}

		public int _final_action;
		[XmlElement("FinalActions")]
		public int FinalActions
		{
			get { return _final_action; }
			set
			{
				if (_final_action == value) { return; }
				_final_action = value;
				NotifyPropertyChanged("FinalActions");
			}
		}

		/// <summary>
		/// Public fields without attributes are serialized as elements under their field names.
		/// </summary>
		public int SplitCount;
		public int SplitCountNew;

		public int InquiryMaxCount;
		public int InquiryRssiThreshold;

		/// <summary>
		/// Stored as a Cell element whose XamlPath and IsUseCustomXaml are attributes.
		/// </summary>
		[XmlElement("Cell")]
		public OtaByDongleToolCellXmlData CellBindingData;

        /// <summary>
        /// This property has no attribute, so it is serialized as a DongleComport element; the cell
        /// binding data keeps its own separate port value.
        /// </summary>
        private string _DongleComport;
        public string DongleComport
        {
            get { return _DongleComport; }
            set
            {
                if (_DongleComport == value) { return; }
                _DongleComport = value;
                NotifyPropertyChanged("DongleComport");
            }
        }

        #region Observer Pattern
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises nothing when no handler is attached; the string must match the property name
        /// exactly, or bindings on that property stay stale.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName){
		    if(PropertyChanged != null){
			    PropertyChanged(this , new PropertyChangedEventArgs(propertyName)) ;
		    }
	    }
	    #endregion 
	}

    public class UpdateItem : INotifyPropertyChanged
	{
		/// <summary>
		/// These defaults mean that a fresh item, or one read from XML without input or desc
		/// elements, returns a non-null string.
		/// </summary>
		private string _input = "";
		private string _desc = "";
		private bool _IsNeedUpdate;

		/// <summary>
		/// Written as an attribute on the item's element, while input and desc become child
		/// elements.
		/// </summary>
		[XmlAttribute]
		public bool IsNeedUpdate
		{
			get { return _IsNeedUpdate; }
			set
			{
				if (_IsNeedUpdate == value) { return; }
				_IsNeedUpdate = value;
				NotifyPropertyChanged("IsNeedUpdate");
			}
		}


		public string input
		{
			get { return _input; }
			set
			{
				if (_input == value) { return; }
				_input = value;
				NotifyPropertyChanged("input");
			}
		}

		public string desc
		{
			get { return _desc; }
			set
			{
				if (_desc == value) { return; }
				_desc = value;
				NotifyPropertyChanged("desc");
			}
		}

		#region Observer Pattern
		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged(String propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion 
	}

	/// <summary>
	/// Both values are written as attributes on the Cell element; the defaults give a non-null path
	/// and false when they are absent.
	/// </summary>
	public class OtaByDongleToolCellXmlData : INotifyPropertyChanged
	{
		private string _XamlPath = "";
		[XmlAttribute]
		public string XamlPath
		{
			get { return _XamlPath; }
			set
			{
				if (_XamlPath == value) { return; }
				_XamlPath = value;
				NotifyPropertyChanged("XamlPath");
			}
		}

		private bool _IsUseCustomXaml;
		[XmlAttribute]
		public bool IsUseCustomXaml
		{
			get { return _IsUseCustomXaml; }
			set
			{
				if (_IsUseCustomXaml == value) { return; }
				_IsUseCustomXaml = value;
				NotifyPropertyChanged("IsUseCustomXaml");
			}
		}

		#region Observer Pattern
		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged(String propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion 
	}

	/// <summary>
	/// This class carries no serialization attributes and is not a member of
	/// OtaByDongleDescription; it pairs one cell's XML data with that cell's runtime state.
	/// </summary>
	public class OtaByDongleToolCellBindaingData : INotifyPropertyChanged
	{
		private OtaByDongleToolCellXmlData _CellXml;
		public OtaByDongleToolCellXmlData CellXml
		{
			get { return _CellXml; }
			set
			{
				if (_CellXml == value) { return; }
				_CellXml = value;
				NotifyPropertyChanged("CellXml");
			}
		}
        private string _BarCodeBdAddress = "";
        public string BarCodeBdAddress
        {
            get { return _BarCodeBdAddress; }
            set
            {
                if (_BarCodeBdAddress == value) { return; }
                _BarCodeBdAddress = value;
                NotifyPropertyChanged("BarCodeBdAddress");
            }
        }
		private string _DongleComport;
		public string DongleComport
		{
			get { return _DongleComport; }
			set
			{
				if (_DongleComport == value) { return; }
				_DongleComport = value;
				NotifyPropertyChanged("DongleComport");
			}
		}

        private FastConnectTool.TestResultStates _SingleDutTestResult;
        public FastConnectTool.TestResultStates SingleDutTestResult
        {
            get { return _SingleDutTestResult; }
            set
            {
                // Compared with ==, so the event fires only when the result state actually
                // changes.
                if (_SingleDutTestResult == value) { return; }
                _SingleDutTestResult = value;
                NotifyPropertyChanged("SingleDutTestResult");
            }
        }

        private bool _IsInquiryRunning;
        public bool IsInquiryRunning
        {
            get { return _IsInquiryRunning; }
            set
            {
                if (_IsInquiryRunning == value) { return; }
                _IsInquiryRunning = value;
                NotifyPropertyChanged("IsInquiryRunning");
            }
        }


        private bool _IsUpdateRunning;
        public bool IsUpdateRunning
        {
            get { return _IsUpdateRunning; }
            set
            {
                if (_IsUpdateRunning == value) { return; }
                _IsUpdateRunning = value;
                NotifyPropertyChanged("IsUpdateRunning");
            }
        }

        /// <summary>
        /// These two flags are held per cell; nothing in this class ties them to the description's
        /// IsEngeneerMode.
        /// </summary>
        private bool _is_engineer_mode ;
        public bool IsEngineerMode{get{return _is_engineer_mode ;}set{if(_is_engineer_mode == value){return ;}
        _is_engineer_mode = value;NotifyPropertyChanged("IsEngineerMode");}}

		private bool _is_debug_mode ;
		public bool IsDebugMode{get{return _is_debug_mode ;}set{if(_is_debug_mode == value){return ;}
		_is_debug_mode = value;NotifyPropertyChanged("IsDebugMode");}}
		
		#region Observer Pattern
		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged(String propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion 
	}
}
