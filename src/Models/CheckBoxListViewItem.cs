using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using BelviLin.UI.Windows;
using System.Windows;

namespace BelviLin.Models
{
    /// <summary>
    /// Class represents individual database entries that will be displayed in the database listview entries
    /// Class implements the <see cref="INotifyPropertyChanged" /> interface to notify the UI when 
    /// a listview item has been checked or unchecked (selected) to enable or disable drawing the data 
    /// from the data curve/results window and within the Db graph
    /// </summary>
    /// <seealso cref="INotifyPropertyChanged" />
    public class CheckBoxListViewItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Sets the property.
        /// </summary>
        /// <typeparam name="T"> Generic T type declared </typeparam>
        /// <param name="field"> T field value being set for a batch/test record </param>
        /// <param name="value"> T value being assigned to </param>
        /// <param name="propertyName">Name of the property <see cref="CallerMemberNameAttribute"/></param>
        /// <returns> True if a property has changed else false</returns>
        private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            // object.Equals treats two nulls as equal and compares strings by content, so
            // reassigning an equal value raises no notification.
            if (Equals(field, value)) return false;

            // The field is written before the event is raised so that handlers reading the
            // property see the new value.
            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        // Properties defined
        private string _batchName;
        /// <summary>
        /// Every setter passes its own name through CallerMemberName, so renaming a property also
        /// renames the notification that bindings listen for.
        /// </summary>
        public string BatchName { get => _batchName; set => SetProperty(ref _batchName, value); }

        private string _instrumentSn;
        public string InstrumentSn { get => _instrumentSn; set => SetProperty(ref _instrumentSn, value); }

        /// <summary>
        /// All readings are held as strings exactly as given. Nothing in this class parses or
        /// checks them.
        /// </summary>
        private string s;
        public string S { get => s; set => SetProperty(ref s, value); }
        private string s_h;
        public string Sh { get => s_h; set => SetProperty(ref s_h, value); }
        private string s_h1;
        public string Sh1 { get => s_h1; set => SetProperty(ref s_h1, value); }
        private string s_h2;
        public string Sh2 { get => s_h2; set => SetProperty(ref s_h2, value); }
        private string s_h3;
        public string Sh3 { get => s_h3; set => SetProperty(ref s_h3, value); }
        private string s_h4;
        public string Sh4 { get => s_h4; set => SetProperty(ref s_h4, value); }
        private string s_v;
        public string Sv { get => s_v; set => SetProperty(ref s_v, value); }
        private string s_v1;
        public string Sv1 { get => s_v1; set => SetProperty(ref s_v1, value); }
        private string s_v2;
        public string Sv2 { get => s_v2; set => SetProperty(ref s_v2, value); }
        private string s_v3;
        public string Sv3 { get => s_v3; set => SetProperty(ref s_v3, value); }

        private string c;
        public string C { get => c; set => SetProperty(ref c, value); }
        private string c_h;
        public string Ch { get => c_h; set => SetProperty(ref c_h, value); }
        private string c_h1;
        public string Ch1 { get => c_h1; set => SetProperty(ref c_h1, value); }
        private string c_h2;
        public string Ch2 { get => c_h2; set => SetProperty(ref c_h2, value); }
        private string c_h3;
        public string Ch3 { get => c_h3; set => SetProperty(ref c_h3, value); }
        private string c_h4;
        public string Ch4 { get => c_h4; set => SetProperty(ref c_h4, value); }
        private string c_v;
        public string Cv { get => c_v; set => SetProperty(ref c_v, value); }
        private string c_v1;
        public string Cv1 { get => c_v1; set => SetProperty(ref c_v1, value); }
        private string c_v2;
        public string Cv2 { get => c_v2; set => SetProperty(ref c_v2, value); }
        private string c_v3;
        public string Cv3 { get => c_v3; set => SetProperty(ref c_v3, value); }

        private string vt;
        public string Vt { get => vt; set => SetProperty(ref vt, value); }

        private string dt;
        public string Dt { get => dt; set => SetProperty(ref dt, value); }
        private string tt;
        public string Tt { get => tt; set => SetProperty(ref tt, value); }
        private string t_1;
        public string T_1 { get => t_1; set => SetProperty(ref t_1, value); }
        private string t_2;
        public string T_2 { get => t_2; set => SetProperty(ref t_2, value); }
        private string t_3;
        public string T_3 { get => t_3; set => SetProperty(ref t_3, value); }

        private string h;
        public string H { get => h; set => SetProperty(ref h, value); }
        private string h_h;
        public string Hh { get => h_h; set => SetProperty(ref h_h, value); }
        private string h_h1;
        public string Hh1 { get => h_h1; set => SetProperty(ref h_h1, value); }
        private string h_h2;
        public string Hh2 { get => h_h2; set => SetProperty(ref h_h2, value); }
        private string h_h3;
        public string Hh3 { get => h_h3; set => SetProperty(ref h_h3, value); }
        private string h_h4;
        public string Hh4 { get => h_h4; set => SetProperty(ref h_h4, value); }
        private string h_v;
        public string Hv { get => h_v; set => SetProperty(ref h_v, value); }
        private string h_v1;
        public string Hv1 { get => h_v1; set => SetProperty(ref h_v1, value); }
        private string h_v2;
        public string Hv2 { get => h_v2; set => SetProperty(ref h_v2, value); }
        private string h_v3;
        public string Hv3 { get => h_v3; set => SetProperty(ref h_v3, value); }

        private string w;
        public string W { get => w; set => SetProperty(ref w, value); }
        private string w_h;
        public string Wh { get => w_h; set => SetProperty(ref w_h, value); }
        private string w_h1;
        public string Wh1 { get => w_h1; set => SetProperty(ref w_h1, value); }
        private string w_h2;
        public string Wh2 { get => w_h2; set => SetProperty(ref w_h2, value); }
        private string w_h3;
        public string Wh3 { get => w_h3; set => SetProperty(ref w_h3, value); }
        private string w_h4;
        public string Wh4 { get => w_h4; set => SetProperty(ref w_h4, value); }
        private string w_v;
        public string Wv { get => w_v; set => SetProperty(ref w_v, value); }
        private string w_v1;
        public string Wv1 { get => w_v1; set => SetProperty(ref w_v1, value); }
        private string w_v2;
        public string Wv2 { get => w_v2; set => SetProperty(ref w_v2, value); }
        private string w_v3;
        public string Wv3 { get => w_v3; set => SetProperty(ref w_v3, value); }

        private string distance;
        public string Distance { get => distance; set => SetProperty(ref distance, value); }

        private string date;
        public string Date { get => date; set => SetProperty(ref date, value); }

        private string time;
        public string Time { get => time; set => SetProperty(ref time, value); }

        private string comment;
        public string Comment { get => comment; set => SetProperty(ref comment, value); }

        private string astm;
        public string Astm { get => astm; set => SetProperty(ref astm, value); }

        private string auto_exposure;
        public string AutoExposure { get => auto_exposure; set => SetProperty(ref auto_exposure, value); }

        private string auto_alignment;
        public string AutoAlignment { get => auto_alignment; set => SetProperty(ref auto_alignment, value); }

        private string user_column_1;
        public string UserColumn1 { get => user_column_1; set => SetProperty(ref user_column_1, value); }

        private string user_column_2;
        public string UserColumn2 { get => user_column_2; set => SetProperty(ref user_column_2, value); }

        private string user_column_3;
        public string UserColumn3 { get => user_column_3; set => SetProperty(ref user_column_3, value); }

        private string user_column_4;
        public string UserColumn4 { get => user_column_4; set => SetProperty(ref user_column_4, value); }

        private string user_column_5;
        public string UserColumn5 { get => user_column_5; set => SetProperty(ref user_column_5, value); }

        private string user_column_6;
        public string UserColumn6 { get => user_column_6; set => SetProperty(ref user_column_6, value); }

        private string user_column_7;
        public string UserColumn7 { get => user_column_7; set => SetProperty(ref user_column_7, value); }

        private string user_column_8;
        public string UserColumn8 { get => user_column_8; set => SetProperty(ref user_column_8, value); }

        private string user_column_9;
        public string UserColumn9 { get => user_column_9; set => SetProperty(ref user_column_9, value); }

        private string user_column_10;
        public string UserColumn10 { get => user_column_10; set => SetProperty(ref user_column_10, value); }

        private BitmapSource image;
        public BitmapSource Image { get => image; set => SetProperty(ref image, value); }

        /// <summary>
        /// Items start checked, so a new entry counts in the totals and graphs straight away. The
        /// field initializer bypasses the setter, so creating an item never triggers a
        /// recalculation.
        /// </summary>
        private bool isChecked = true;
        /// <summary>
        /// The recalculation runs only when the value actually changes, because SetProperty returns
        /// false for an equal value. Listeners therefore get PropertyChanged for IsChecked twice:
        /// once from SetProperty before the totals and graphs are rebuilt, and once from
        /// CheckBoxCheckChanged after.
        /// </summary>
        public bool IsChecked { get => isChecked; set { if (SetProperty(ref isChecked, value)) CheckBoxCheckChanged("IsChecked"); } }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            // With no subscribers this does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        ///    This function will update the results parameter table within
        ///    the DB results window and re-calulate the total paramter output
        ///    It will update the ovelapping ctraces within the Db graph and the 
        ///    selected test curve within the Db results window. Lastly it will 
        ///    compute and draw the CV Avg curve 
        ///    This function should be kept as light as possible incase of the 
        ///    user selecting multiple entries using ctrl/shift etc.
        /// </summary>
        /// <param name="propName"> name of the property raised once the graphs are updated </param>
        private void CheckBoxCheckChanged(string propName)
        {
            // Calcualte and update the spec avg results table
            UiControls.Instance.Get_Totals();

            // Update the Db graph to incude any ommitted curves and any 
            // data related to avg curve
            MainWindow.Main.Dispatcher.Invoke(() =>
            {
                // Invoke blocks until the main graph is drawn, so the steps always run in this
                // order: totals, main graph, expanded graph, then the final notification. When
                // called from the UI thread, Invoke runs the delegate directly.
                UiControls.Instance.Create_Selected_Results_Graph(MainWindow.Main.Cnv_Graph);
            });
            
            // IsLoaded is read through the expanded window's dispatcher. That window's graph is
            // redrawn only while the window is loaded and is skipped otherwise.
            if (MainWindow.ExpandedGraph.Dispatcher.Invoke(() => MainWindow.ExpandedGraph.IsLoaded))
            {
                // Check to see if the expanded curves/results window is drawn, if so update graph
                MainWindow.ExpandedGraph.Dispatcher.Invoke(() =>
                    UiControls.Instance.Create_Selected_Results_Graph(MainWindow.ExpandedGraph.Cnv_Expanded_Graph));
            }
            // Raised last so that anything bound to IsChecked hears of the change only after both
            // graphs have been redrawn.
            RaisePropertyChanged(propName);
        }
    }
}
