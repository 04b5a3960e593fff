/*
 * Holds a table's column settings as observable state: on/off flags per column, a second set of
 * flags ending in Visible, headers for ten user columns, a trace color per trace column, two
 * result collections and a list of column positions. Every field carries [ObservableProperty], so
 * the CommunityToolkit source generator emits a public property with the first letter capitalised
 * (sh1 becomes Sh1, sVisible becomes SVisible) that raises PropertyChanging and PropertyChanged.
 * Bindings and code must use those properties, because writing a field directly changes the value
 * without any notification. The class itself enforces no link between its groups of fields.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json.Linq;

namespace BelviLin.Models;

/// <summary>
/// Model for storing data about columns in Table.
/// Holds trace colors.
/// </summary>
public partial class TableParameters : ObservableObject
{
    #region Variables

    //From general settings
    [ObservableProperty]
    private string month;

    /// <summary>
    /// The generated MinuteHandAngle setter compares old and new values with
    /// EqualityComparer&lt;double&gt;.Default and raises nothing when they are equal. double.Equals
    /// treats NaN as equal to NaN, so assigning NaN twice raises only one change. Both angles start
    /// at 0.
    /// </summary>
    [ObservableProperty]
    private double minuteHandAngle;

    [ObservableProperty]
    private double hourHandAngle;

    /// <summary>
    /// Every bool field from here to the end of the Others group defaults to false, so a new
    /// instance starts with all of these columns switched off.
    /// </summary>
    [ObservableProperty]
    private bool batchName;

    [ObservableProperty]
    private bool instrumentSn;

    //From Trace settings

    //S
    [ObservableProperty]
    private bool s;

    /// <summary>
    /// Each flag under the S, H, W and C comments shares its name stem with one Visible field and
    /// one TraceColor field. For example, sh2 pairs with sh2Visible and sh2TraceColor. Adding a
    /// trace column here therefore means adding all three fields to keep the sets parallel.
    /// </summary>
    [ObservableProperty]
    private bool sh;

    [ObservableProperty]
    private bool sh1;

    [ObservableProperty]
    private bool sh2;

    [ObservableProperty]
    private bool sh3;

    [ObservableProperty]
    private bool sh4;

    [ObservableProperty]
    private bool sv;

    [ObservableProperty]
    private bool sv1;

    [ObservableProperty]
    private bool sv2;

    [ObservableProperty]
    private bool sv3;

    [ObservableProperty]
    private bool vt;

    [ObservableProperty]
    private bool dt;

    /// <summary>
    /// vt, dt, tt and t1 to t3 sit in the S group here. Their TraceColor fields come last in the
    /// Colors block, after cv3, so the order of that block differs from this one.
    /// </summary>
    [ObservableProperty]
    private bool tt;

    [ObservableProperty]
    private bool t1;

    [ObservableProperty]
    private bool t2;

    [ObservableProperty]
    private bool t3;

    //H
    [ObservableProperty]
    private bool h;

    [ObservableProperty]
    private bool hh;

    [ObservableProperty]
    private bool hh1;

    [ObservableProperty]
    private bool hh2;

    [ObservableProperty]
    private bool hh3;

    [ObservableProperty]
    private bool hh4;

    [ObservableProperty]
    private bool hv;

    [ObservableProperty]
    private bool hv1;

    [ObservableProperty]
    private bool hv2;

    [ObservableProperty]
    private bool hv3;

    //W
    [ObservableProperty]
    private bool w;

    [ObservableProperty]
    private bool wh;

    [ObservableProperty]
    private bool wh1;

    [ObservableProperty]
    private bool wh2;

    [ObservableProperty]
    private bool wh3;

    [ObservableProperty]
    private bool wh4;

    [ObservableProperty]
    private bool wv;

    [ObservableProperty]
    private bool wv1;

    [ObservableProperty]
    private bool wv2;

    [ObservableProperty]
    private bool wv3;

    //C
    [ObservableProperty]
    private bool c;

    [ObservableProperty]
    private bool ch;

    [ObservableProperty]
    private bool ch1;

    [ObservableProperty]
    private bool ch2;

    [ObservableProperty]
    private bool ch3;

    [ObservableProperty]
    private bool ch4;

    [ObservableProperty]
    private bool cv;

    [ObservableProperty]
    private bool cv1;

    [ObservableProperty]
    private bool cv2;

    [ObservableProperty]
    private bool cv3;

    //Others
    [ObservableProperty]
    private bool distance;

    /// <summary>
    /// The flags in the Others group, along with batchName and instrumentSn, each have a Visible
    /// counterpart but no TraceColor field, unlike the trace flags above.
    /// </summary>
    [ObservableProperty]
    private bool date;

    [ObservableProperty]
    private bool time;

    [ObservableProperty]
    private bool comment;

    [ObservableProperty]
    private bool astm;

    [ObservableProperty]
    private bool autoAlignment;

    [ObservableProperty]
    private bool autoExposure;

    //From check settings
    [ObservableProperty]
    private bool batchNameVisible;

    /// <summary>
    /// The Visible flags repeat the column list of the flags above, one per flag, but they are
    /// separate fields. Setting Sh leaves ShVisible unchanged, and neither setter raises a
    /// notification for the other. Any code that needs them in step must set both.
    /// </summary>
    [ObservableProperty]
    private bool instrumentSnVisible;

    /// <summary>
    /// The generated name here is SVisible. The matching on/off flag s becomes S, and its color
    /// field sTraceColor becomes STraceColor.
    /// </summary>
    [ObservableProperty]
    private bool sVisible;

    [ObservableProperty]
    private bool shVisible;

    [ObservableProperty]
    private bool sh1Visible;

    [ObservableProperty]
    private bool sh2Visible;

    [ObservableProperty]
    private bool sh3Visible;

    [ObservableProperty]
    private bool sh4Visible;

    [ObservableProperty]
    private bool svVisible;

    [ObservableProperty]
    private bool sv1Visible;

    [ObservableProperty]
    private bool sv2Visible;

    [ObservableProperty]
    private bool sv3Visible;

    [ObservableProperty]
    private bool vtVisible;

    [ObservableProperty]
    private bool dtVisible;

    [ObservableProperty]
    private bool ttVisible;

    [ObservableProperty]
    private bool t1Visible;

    [ObservableProperty]
    private bool t2Visible;

    [ObservableProperty]
    private bool t3Visible;

    [ObservableProperty]
    private bool hVisible;

    [ObservableProperty]
    private bool hhVisible;

    [ObservableProperty]
    private bool hh1Visible;

    [ObservableProperty]
    private bool hh2Visible;

    [ObservableProperty]
    private bool hh3Visible;

    [ObservableProperty]
    private bool hh4Visible;

    [ObservableProperty]
    private bool hvVisible;

    [ObservableProperty]
    private bool hv1Visible;

    [ObservableProperty]
    private bool hv2Visible;

    [ObservableProperty]
    private bool hv3Visible;

    [ObservableProperty]
    private bool wVisible;

    [ObservableProperty]
    private bool whVisible;

    [ObservableProperty]
    private bool wh1Visible;

    [ObservableProperty]
    private bool wh2Visible;

    [ObservableProperty]
    private bool wh3Visible;

    [ObservableProperty]
    private bool wh4Visible;

    [ObservableProperty]
    private bool wvVisible;

    [ObservableProperty]
    private bool wv1Visible;

    [ObservableProperty]
    private bool wv2Visible;

    [ObservableProperty]
    private bool wv3Visible;

    [ObservableProperty]
    private bool cVisible;

    [ObservableProperty]
    private bool chVisible;

    [ObservableProperty]
    private bool ch1Visible;

    [ObservableProperty]
    private bool ch2Visible;

    [ObservableProperty]
    private bool ch3Visible;

    [ObservableProperty]
    private bool ch4Visible;

    [ObservableProperty]
    private bool cvVisible;

    [ObservableProperty]
    private bool cv1Visible;

    [ObservableProperty]
    private bool cv2Visible;

    [ObservableProperty]
    private bool cv3Visible;

    [ObservableProperty]
    private bool distanceVisible;

    [ObservableProperty]
    private bool dateVisible;

    [ObservableProperty]
    private bool timeVisible;

    [ObservableProperty]
    private bool commentVisible;

    [ObservableProperty]
    private bool astmVisible;

    [ObservableProperty]
    private bool autoAlignmentVisible;

    [ObservableProperty]
    private bool autoExposureVisible;

    //User columns
    [ObservableProperty]
    private bool userColumn1Visible;

    /// <summary>
    /// The ten visibility flags pair by number with the ten header strings below. They are
    /// individual fields rather than a collection, so adding an eleventh user column means adding
    /// two new fields and their bindings.
    /// </summary>
    [ObservableProperty]
    private bool userColumn2Visible;

    [ObservableProperty]
    private bool userColumn3Visible;

    [ObservableProperty]
    private bool userColumn4Visible;

    [ObservableProperty]
    private bool userColumn5Visible;

    [ObservableProperty]
    private bool userColumn6Visible;

    [ObservableProperty]
    private bool userColumn7Visible;

    [ObservableProperty]
    private bool userColumn8Visible;

    [ObservableProperty]
    private bool userColumn9Visible;

    [ObservableProperty]
    private bool userColumn10Visible;

    /// <summary>
    /// Headers start as null rather than as an empty string, so code that reads them must handle
    /// null before calling string members.
    /// </summary>
    [ObservableProperty]
    private string userColumn1Header;

    [ObservableProperty]
    private string userColumn2Header;

    [ObservableProperty]
    private string userColumn3Header;

    [ObservableProperty]
    private string userColumn4Header;

    [ObservableProperty]
    private string userColumn5Header;

    [ObservableProperty]
    private string userColumn6Header;

    [ObservableProperty]
    private string userColumn7Header;

    [ObservableProperty]
    private string userColumn8Header;

    [ObservableProperty]
    private string userColumn9Header;

    [ObservableProperty]
    private string userColumn10Header;

    //Colors

    [ObservableProperty]
    private Color sTraceColor = Colors.Red;

    /// <summary>
    /// Every trace color starts as Colors.Red, so all traces look the same until a color is
    /// assigned. Color is a System.Windows.Media value type, and the generated setter compares
    /// colors by their channel values. Reassigning an identical color therefore raises no change
    /// event.
    /// </summary>
    [ObservableProperty]
    private Color shTraceColor = Colors.Red;

    [ObservableProperty]
    private Color sh1TraceColor = Colors.Red;

    [ObservableProperty]
    private Color sh2TraceColor = Colors.Red;

    [ObservableProperty]
    private Color sh3TraceColor = Colors.Red;

    [ObservableProperty]
    private Color sh4TraceColor = Colors.Red;

    [ObservableProperty]
    private Color svTraceColor = Colors.Red;

    [ObservableProperty]
    private Color sv1TraceColor = Colors.Red;

    [ObservableProperty]
    private Color sv2TraceColor = Colors.Red;

    [ObservableProperty]
    private Color sv3TraceColor = Colors.Red;

    [ObservableProperty]
    private Color hTraceColor = Colors.Red;

    [ObservableProperty]
    private Color hhTraceColor = Colors.Red;

    [ObservableProperty]
    private Color hh1TraceColor = Colors.Red;

    [ObservableProperty]
    private Color hh2TraceColor = Colors.Red;

    [ObservableProperty]
    private Color hh3TraceColor = Colors.Red;

    [ObservableProperty]
    private Color hh4TraceColor = Colors.Red;

    [ObservableProperty]
    private Color hvTraceColor = Colors.Red;

    [ObservableProperty]
    private Color hv1TraceColor = Colors.Red;

    [ObservableProperty]
    private Color hv2TraceColor = Colors.Red;

    [ObservableProperty]
    private Color hv3TraceColor = Colors.Red;

    [ObservableProperty]
    private Color wTraceColor = Colors.Red;

    [ObservableProperty]
    private Color whTraceColor = Colors.Red;

    [ObservableProperty]
    private Color wh1TraceColor = Colors.Red;

    [ObservableProperty]
    private Color wh2TraceColor = Colors.Red;

    [ObservableProperty]
    private Color wh3TraceColor = Colors.Red;

    [ObservableProperty]
    private Color wh4TraceColor = Colors.Red;

    [ObservableProperty]
    private Color wvTraceColor = Colors.Red;

    [ObservableProperty]
    private Color wv1TraceColor = Colors.Red;

    [ObservableProperty]
    private Color wv2TraceColor = Colors.Red;

    [ObservableProperty]
    private Color wv3TraceColor = Colors.Red;

    [ObservableProperty]
    private Color cTraceColor = Colors.Red;

    [ObservableProperty]
    private Color chTraceColor = Colors.Red;

    [ObservableProperty]
    private Color ch1TraceColor = Colors.Red;

    [ObservableProperty]
    private Color ch2TraceColor = Colors.Red;

    [ObservableProperty]
    private Color ch3TraceColor = Colors.Red;

    [ObservableProperty]
    private Color ch4TraceColor = Colors.Red;

    [ObservableProperty]
    private Color cvTraceColor = Colors.Red;

    [ObservableProperty]
    private Color cv1TraceColor = Colors.Red;

    [ObservableProperty]
    private Color cv2TraceColor = Colors.Red;

    [ObservableProperty]
    private Color cv3TraceColor = Colors.Red;

    /// <summary>
    /// These six colors belong to the vt, dt, tt and t1 to t3 flags listed under S above. They
    /// follow the same default and equality behaviour as the other trace colors.
    /// </summary>
    [ObservableProperty]
    private Color vtTraceColor = Colors.Red;

    [ObservableProperty]
    private Color dtTraceColor = Colors.Red;

    [ObservableProperty]
    private Color ttTraceColor = Colors.Red;

    [ObservableProperty]
    private Color t1TraceColor = Colors.Red;

    [ObservableProperty]
    private Color t2TraceColor = Colors.Red;

    [ObservableProperty]
    private Color t3TraceColor = Colors.Red;

    //Totals and results

    [ObservableProperty]
    private ObservableCollection<CheckBoxListViewItem> previousResults = [];

    /// <summary>
    /// Both collections start empty through the collection expression, so they are non-null after
    /// construction. Adding or removing items raises CollectionChanged on the collection itself.
    /// PropertyChanged on this object fires only when a whole new collection is assigned, so a
    /// binding to the old instance stays attached to it until the property is replaced.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TotalsListViewItem> previousResultsTotals = [];



    /// <summary>
    /// Unlike the collections above, this starts as null and is a plain List. Changing its contents
    /// raises no notification of any kind. Only assigning a new list through ColumnPositions
    /// notifies bindings, so code that changes positions must either replace the list or otherwise
    /// get listeners to reread it.
    /// </summary>
    [ObservableProperty]
    private List<ColumnDefinition> columnPositions;

    #endregion
}
