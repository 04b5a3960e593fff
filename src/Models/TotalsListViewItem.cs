/*
 * Holds one row of display values for a list view as plain strings and performs no arithmetic of
 * its own, so whatever computes the numbers must format them and assign them here. Every property
 * follows one pattern: a private backing field read by the getter and written through SetProperty,
 * which ignores an equal value and otherwise stores it and raises PropertyChanged with the
 * property's own name. That name is filled in by CallerMemberName, so a bound view refreshes only
 * the column that changed. No field is derived from another, so the properties can be set in any
 * order, and every one starts as null.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BelviLin.Models
{
    /// <summary>
    /// Implements INotifyPropertyChanged itself rather than inheriting a shared base, so the
    /// SetProperty and RaisePropertyChanged helpers near the end are private to this class and
    /// cannot be reused by other models.
    /// </summary>
    public class TotalsListViewItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Titles, which is exposed near the end of the class; like every other
        /// field here it stays null until assigned.
        /// </summary>
        private string titles;

        #region The Matrix Area

        #region The "SxAv" Area

        #region Average Entries for the "S" Entries in the Matrix

        //The collective average of all entries on the rows and columns respectively

        private string s_av;
        /// <summary>
        /// The setter discards the bool that SetProperty returns. Assigning the same text again
        /// raises nothing: setting SAv to "12.5" twice produces one notification, not two.
        /// </summary>
        public string SAv
        {
            get { return s_av; }
            set { SetProperty(ref s_av, value); }
        }

        #endregion

        #region Average Entries for all "Sh" Entries in the Matrix

        //The collective average of all entries on the rows only

        private string s_h_av;
        /// <summary>
        /// ShAv and its numbered siblings Sh1Av to Sh4Av are independent fields. Nothing in this
        /// class computes ShAv from them, so any relation between them has to be kept by the code
        /// that assigns them.
        /// </summary>
        public string ShAv
        {
            get { return s_h_av; }
            set { SetProperty(ref s_h_av, value); }
        }

        private string s_h1_av;
        public string Sh1Av
        {
            get { return s_h1_av; }
            set { SetProperty(ref s_h1_av, value); }
        }

        private string s_h2_av;
        public string Sh2Av
        {
            get { return s_h2_av; }
            set { SetProperty(ref s_h2_av, value); }
        }

        private string s_h3_av;
        public string Sh3Av
        {
            get { return s_h3_av; }
            set { SetProperty(ref s_h3_av, value); }
        }

        private string s_h4_av;
        public string Sh4Av
        {
            get { return s_h4_av; }
            set { SetProperty(ref s_h4_av, value); }
        }

        #endregion

        #region Average Entries for all "Sv" Entries in the Matrix

        //The collective average of all entries on the columns only

        private string s_v_av;
        /// <summary>
        /// This group has three numbered siblings, Sv1Av to Sv3Av, while the Sh group above has
        /// four. Code that fills a row must therefore use different counts for the two groups.
        /// </summary>
        public string SvAv
        {
            get { return s_v_av; }
            set { SetProperty(ref s_v_av, value); }
        }

        private string s_v1_av;
        public string Sv1Av
        {
            get { return s_v1_av; }
            set { SetProperty(ref s_v1_av, value); }
        }

        private string s_v2_av;
        public string Sv2Av
        {
            get { return s_v2_av; }
            set { SetProperty(ref s_v2_av, value); }
        }

        private string s_v3_av;
        public string Sv3Av
        {
            get { return s_v3_av; }
            set { SetProperty(ref s_v3_av, value); }
        }

        #endregion

        #endregion

        #region The "CxAv" Area

        #region Average Entries for all "C" Entries in the Matrix

        //The collective average of all entries on the rows and columns respectively

        private string c_av;
        /// <summary>
        /// The C properties mirror the S properties one for one: one CAv, ChAv with Ch1Av to Ch4Av,
        /// and CvAv with Cv1Av to Cv3Av, all built on the same setter pattern.
        /// </summary>
        public string CAv
        {
            get { return c_av; }
            set { SetProperty(ref c_av, value); }
        }

        #endregion

        #region Average Entries for all "Ch" Entries in the Matrix

        //The collective average of all entries on the rows only

        private string c_h_av;
        public string ChAv
        {
            get { return c_h_av; }
            set { SetProperty(ref c_h_av, value); }
        }

        private string c_h1_av;
        public string Ch1Av
        {
            get { return c_h1_av; }
            set { SetProperty(ref c_h1_av, value); }
        }

        private string c_h2_av;
        public string Ch2Av
        {
            get { return c_h2_av; }
            set { SetProperty(ref c_h2_av, value); }
        }

        private string c_h3_av;
        public string Ch3Av
        {
            get { return c_h3_av; }
            set { SetProperty(ref c_h3_av, value); }
        }

        private string c_h4_av;
        public string Ch4Av
        {
            get { return c_h4_av; }
            set { SetProperty(ref c_h4_av, value); }
        }

        #endregion

        #region Average Entries for all "Cv" Entries in the Matrix

        //The collective average of all entries on the columns only

        private string c_v_av;
        public string CvAv
        {
            get { return c_v_av; }
            set { SetProperty(ref c_v_av, value); }
        }

        private string c_v1_av;
        public string Cv1Av
        {
            get { return c_v1_av; }
            set { SetProperty(ref c_v1_av, value); }
        }

        private string c_v2_av;
        public string Cv2Av
        {
            get { return c_v2_av; }
            set { SetProperty(ref c_v2_av, value); }
        }

        private string c_v3_av;
        public string Cv3Av
        {
            get { return c_v3_av; }
            set { SetProperty(ref c_v3_av, value); }
        }

        #endregion

        #endregion

        #region The "TxAv" Area

        #region vertical Totals for the horizontal Participant at "TxAv"

        //The collective average of all entries on the columns with respect to their corresponding horizontal participant entry (marginal total) at "TxAv"

        private string vt_av;
        /// <summary>
        /// VtAv is a single value with no numbered siblings; it is set and notified like every
        /// other property.
        /// </summary>
        public string VtAv
        {
            get { return vt_av; }
            set { SetProperty(ref vt_av, value); }
        }

        #endregion

        #region Diagonal Totals for the horizontal Participant at "TxAv"

        //The collective average of all entries on the diagonal lines with respect to the grand total entry at "TxAv"

        private string dt_av;
        /// <summary>
        /// DtAv is also a single value, unrelated in code to VtAv or the grand totals below.
        /// </summary>
        public string DtAv
        {
            get { return dt_av; }
            set { SetProperty(ref dt_av, value); }
        }

        #endregion

        #region Grand Totals for the horizontal Participant at "TxAv"
        //The collective average of all entries on the rows and columns including the diagonal segments at "TxAv"

        //Row 1 TxAv
        private string tt_av;
        /// <summary>
        /// TtAv is followed by T_1_av, T_2_av and T_3_av, whose names use underscores and a
        /// lower-case suffix. The name raised in PropertyChanged is the property name exactly as
        /// declared, so bindings must use these spellings, for example "T_1_av".
        /// </summary>
        public string TtAv
        {
            get { return tt_av; }
            set { SetProperty(ref tt_av, value); }
        }

        //Row 2 TxAv
        private string t_1_av;
        public string T_1_av
        {
            get { return t_1_av; }
            set { SetProperty(ref t_1_av, value); }
        }

        //Row 3 TxAv
        private string t_2_av;
        public string T_2_av
        {
            get { return t_2_av; }
            set { SetProperty(ref t_2_av, value); }
        }

        //Row 4 TxAv
        private string t_3_av;
        public string T_3_av
        {
            get { return t_3_av; }
            set { SetProperty(ref t_3_av, value); }
        }

        #endregion

        #endregion

        #region The "HxAv" Area

        #region Average Entries for all "H" Entries in the Matrix

        //The collective average of all entries on the rows and columns respectively

        private string h_av;
        /// <summary>
        /// The H properties repeat the S layout: HAv, then HhAv with Hh1Av to Hh4Av, then HvAv with
        /// Hv1Av to Hv3Av.
        /// </summary>
        public string HAv
        {
            get { return h_av; }
            set { SetProperty(ref h_av, value); }
        }

        #endregion

        #region Average Entries for all "Hh" Entries in the Matrix

        //The collective average of all entries on the rows only

        private string h_h_av;
        public string HhAv
        {
            get { return h_h_av; }
            set { SetProperty(ref h_h_av, value); }
        }

        private string h_h1_av;
        public string Hh1Av
        {
            get { return h_h1_av; }
            set { SetProperty(ref h_h1_av, value); }
        }

        private string h_h2_av;
        public string Hh2Av
        {
            get { return h_h2_av; }
            set { SetProperty(ref h_h2_av, value); }
        }

        private string h_h3_av;
        public string Hh3Av
        {
            get { return h_h3_av; }
            set { SetProperty(ref h_h3_av, value); }
        }

        private string h_h4_av;
        public string Hh4Av
        {
            get { return h_h4_av; }
            set { SetProperty(ref h_h4_av, value); }
        }

        #endregion

        #region Average Entries for all "Hv" Entries in the Matrix

        //The collective average of all entries on the columns only

        private string h_v_av;
        public string HvAv
        {
            get { return h_v_av; }
            set { SetProperty(ref h_v_av, value); }
        }

        private string h_v1_av;
        public string Hv1Av
        {
            get { return h_v1_av; }
            set { SetProperty(ref h_v1_av, value); }
        }

        private string h_v2_av;
        public string Hv2Av
        {
            get { return h_v2_av; }
            set { SetProperty(ref h_v2_av, value); }
        }

        private string h_v3_av;
        public string Hv3Av
        {
            get { return h_v3_av; }
            set { SetProperty(ref h_v3_av, value); }
        }

        #endregion

        #endregion

        #region The "WxAv" Area

        #region Average Entries for all "W" Entries in the Matrix

        //The collective average of all entries on the rows and columns respectively

        private string w_av;
        /// <summary>
        /// The W properties repeat the same layout once more, which gives five groups in this shape
        /// (S, C, H and W, plus the T group's different set above).
        /// </summary>
        public string WAv
        {
            get { return w_av; }
            set { SetProperty(ref w_av, value); }
        }

        #endregion

        #region Average Entries for all "Wh" Entries in the Matrix

        //The collective average of all entries on the rows only

        private string w_h_av;
        public string WhAv
        {
            get { return w_h_av; }
            set { SetProperty(ref w_h_av, value); }
        }

        private string w_h1_av;
        public string Wh1Av
        {
            get { return w_h1_av; }
            set { SetProperty(ref w_h1_av, value); }
        }

        private string w_h2_av;
        public string Wh2Av
        {
            get { return w_h2_av; }
            set { SetProperty(ref w_h2_av, value); }
        }

        private string w_h3_av;
        public string Wh3Av
        {
            get { return w_h3_av; }
            set { SetProperty(ref w_h3_av, value); }
        }

        private string w_h4_av;
        public string Wh4Av
        {
            get { return w_h4_av; }
            set { SetProperty(ref w_h4_av, value); }
        }

        #endregion

        #region Average Entries for all "Wv" Entries in the Matrix

        //The collective average of all entries on the columns only

        private string w_v_av;
        public string WvAv
        {
            get { return w_v_av; }
            set { SetProperty(ref w_v_av, value); }
        }

        private string w_v1_av;
        public string Wv1Av
        {
            get { return w_v1_av; }
            set { SetProperty(ref w_v1_av, value); }
        }

        private string w_v2_av;
        public string Wv2Av
        {
            get { return w_v2_av; }
            set { SetProperty(ref w_v2_av, value); }
        }

        private string w_v3_av;
        public string Wv3Av
        {
            get { return w_v3_av; }
            set { SetProperty(ref w_v3_av, value); }
        }

        #endregion

        #endregion

        #endregion

        #region The ViewModel Section

        #region From the ViewModel

        /// <summary>
        /// Shared by every setter. It uses the static object.Equals, which handles null: two nulls
        /// count as equal, so assigning null to a field that was never set raises no event. Strings
        /// compare by value, so a new string instance with the same characters counts as unchanged.
        /// It returns true only when the value was stored, but every caller in this class ignores
        /// the result.
        /// </summary>
        private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (Equals(field, value))
            {
                return false;
            }

            // The field is written before the event is raised, so a handler that reads the
            // property back during the notification already sees the new value.
            field = value;
            // propertyName is passed on explicitly. If it were left out, RaisePropertyChanged
            // would fill in its own caller's name, "SetProperty", and no binding would match it.
            RaisePropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Same behaviour as the other properties, written with expression-bodied accessors;
        /// because of CallerMemberName, the notification carries "Titles".
        /// </summary>
        public string Titles
        {
            get => titles;
            set => SetProperty(ref titles, value);
        }

        #endregion

        #region ViewModelBase related Code

        /// <summary>
        /// Stays null until a subscriber, such as a binding engine, attaches a handler.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Uses the null-conditional invoke, so when no handler is attached nothing happens and no
        /// exception is thrown. A new PropertyChangedEventArgs is allocated only when there is a
        /// handler to receive it.
        /// </summary>
        private void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #endregion
    }
}
