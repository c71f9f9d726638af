/*
 * Holds per-station result state that worker threads write and bound cells read. ExtendMpFlowData
 * keeps one inner entry per environment name in a dictionary guarded by a lock. Entries are
 * created on first request, whether from the station list or from the runner. ReportStart and
 * ReportStop raise the start and stop events around a run. Each inner entry stores its text
 * columns in a name-keyed dictionary and raises a change for the field it sets. MpFlowData seeds
 * the entries from a flow file's environment nodes. It also exposes their states as a
 * position-indexed list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Gardavex.Project.MpTool.UiSource;

namespace Gardavex.Project.MpTool
{
    /// <summary>
    /// What the flow runner reports, one entry a station by environment name; the station cells
    /// bind to the entries. The runner reports from its worker threads.
    /// </summary>
    public class ExtendMpFlowData : INotifyPropertyChanged
    {
        /// <summary>
        /// Keyed by environment name; every access in this class goes through lock (datas), because
        /// runner threads and the UI reach it concurrently.
        /// </summary>
        public Dictionary<string, ExtendMpFlowDataInner> datas = new Dictionary<string, ExtendMpFlowDataInner>();

        public event Action<string> MpStartEvent;
        public event Action<string> MpStopEvent;

        /// <summary>
        /// Asking for each name creates any missing entry, so the cells exist before a run. A
        /// duplicate name reuses the entry it already has.
        /// </summary>
        public void CreateEnviList(IEnumerable<string> envi_names)
        {
            foreach (string name in envi_names)
            {
                GetData(name);
            }
        }

        /// <summary>
        /// The entry of the environment, created when the runner reports one that no cell listed.
        /// </summary>
        public ExtendMpFlowDataInner GetData(string envi_name)
        {
            // Lookup and insert happen under one lock, so two threads asking for the same new name
            // get the same entry rather than two.
            lock (datas)
            {
                ExtendMpFlowDataInner data;
                if (!datas.TryGetValue(envi_name, out data))
                {
                    data = new ExtendMpFlowDataInner { name = envi_name };
                    datas.Add(envi_name, data);
                    // Raised on the calling thread while the lock is still held, which may be a
                    // runner thread. Listeners then re-read entries.
                    NotifyPropertyChanged("entries");
                }
                return data;
            }
        }

        /// <summary>
        /// The entries in the order they were created, for a result grid.
        /// </summary>
        public List<ExtendMpFlowDataInner> entries
        {
            // Returns a fresh copy on each read. Callers can enumerate it without the lock, but
            // later additions do not appear in it.
            get { lock (datas) { return datas.Values.ToList(); } }
        }

        public void ReportStart(string envi_name)
        {
            // The entry's state becomes Running before listeners of MpStartEvent hear of the
            // start.
            GetData(envi_name).mp_state = MpState.Running;
            if (MpStartEvent != null) MpStartEvent(envi_name);
        }

        public void ReportStop(string envi_name)
        {
            // Only raises the event. The caller sets the final Pass or Fail state on the entry
            // beforehand.
            if (MpStopEvent != null) MpStopEvent(envi_name);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public class ExtendMpFlowDataInner : INotifyPropertyChanged
        {
            /// <summary>
            /// Backing store for every string column, keyed by the property name. A missing key
            /// reads as "".
            /// </summary>
            private readonly Dictionary<string, string> texts = new Dictionary<string, string>();
            private MpState _mp_state = MpState.Standby;

            public string name { get; set; }

            public MpState mp_state
            {
                get { return _mp_state; }
                set { _mp_state = value; NotifyPropertyChanged("mp_state"); }
            }

            /// <summary>
            /// Each getter and setter passes its own property name through CallerMemberName, so all
            /// these columns share Get, Set and one change notification path.
            /// </summary>
            public string mp_task { get { return Get(); } set { Set(value); } }
            public string bd_addr { get { return Get(); } set { Set(value); } }
            public string le_addr { get { return Get(); } set { Set(value); } }
            public string bd_addr_l { get { return Get(); } set { Set(value); } }
            public string bd_addr_m { get { return Get(); } set { Set(value); } }
            public string bd_addr_r { get { return Get(); } set { Set(value); } }
            public string result_1_l { get { return Get(); } set { Set(value); } }
            public string result_1_m { get { return Get(); } set { Set(value); } }
            public string result_1_r { get { return Get(); } set { Set(value); } }
            public string result_2_l { get { return Get(); } set { Set(value); } }
            public string result_2_m { get { return Get(); } set { Set(value); } }
            public string result_2_r { get { return Get(); } set { Set(value); } }
            public string result_3_l { get { return Get(); } set { Set(value); } }
            public string result_3_m { get { return Get(); } set { Set(value); } }
            public string result_3_r { get { return Get(); } set { Set(value); } }

            /// <summary>
            /// Sets a text field by name, such as "bd_addr_l" or "result_2_r".
            /// </summary>
            public void SetText(string field, string value)
            {
                lock (texts)
                {
                    texts[field] = value;
                }
                // Raised outside the lock. Passing a name equal to a property, e.g.
                // SetText("result_2_r", "Pass"), updates a cell bound to result_2_r, and that
                // property then reads "Pass".
                NotifyPropertyChanged(field);
            }

            /// <summary>
            /// field defaults to the calling property's name, so reading bd_addr_l looks up the key
            /// "bd_addr_l".
            /// </summary>
            private string Get([CallerMemberName] string field = null)
            {
                lock (texts)
                {
                    string value;
                    return texts.TryGetValue(field, out value) ? value : "";
                }
            }

            private void Set(string value, [CallerMemberName] string field = null)
            {
                SetText(field, value);
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void NotifyPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }
    }

    /// <summary>
    /// The result data of MpTool1_1: the entries of the flow file's environments, and their states
    /// by position in mp_state.
    /// </summary>
    public class MpFlowData : ExtendMpFlowData
    {
        public readonly StateList mp_state;

        public MpFlowData()
        {
            // The list reads through this object's entries each time, so it tracks entries added
            // later.
            mp_state = new StateList(this);
        }

        /// <summary>
        /// A file that did not load leaves the list empty; the window closes then.
        /// </summary>
        public void SetFlowSettingFile(FlowSettingFile flow_setting_file)
        {
            if (flow_setting_file.environments == null)
            {
                return;
            }
            List<string> names = new List<string>();
            // Takes each child's node name in document order as an environment name.
            foreach (System.Xml.XmlNode node in flow_setting_file.environments.ChildNodes)
            {
                names.Add(node.Name);
            }
            CreateEnviList(names);
        }

        /// <summary>
        /// The states of the entries, read and written by position.
        /// </summary>
        public class StateList : IEnumerable<MpState>
        {
            private readonly ExtendMpFlowData owner;

            public StateList(ExtendMpFlowData owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Count and the indexer each take a new entries snapshot, so positions follow the
            /// snapshot's current order.
            /// </summary>
            public int Count { get { return owner.entries.Count; } }

            public MpState this[int index]
            {
                get { return owner.entries[index].mp_state; }
                // Writes the state on the entry itself, which raises that entry's mp_state change.
                set { owner.entries[index].mp_state = value; }
            }

            public IEnumerator<MpState> GetEnumerator()
            {
                return owner.entries.Select(e => e.mp_state).GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
