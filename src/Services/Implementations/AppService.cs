/*
 * Keeps application-wide runtime flags and device-derived measurement sizes in one lazily created
 * instance. It moves user state between that instance, the main window's results table and JSON
 * files under the per-user local application data folder. Saving writes the table layout, the
 * device lists, the generic settings and then a project backup; loading restores generic settings,
 * device lists, table layout and then the backup, in that order. Table layout is captured by
 * matching known header style resources against the grid's columns, and restored by moving columns
 * back to their saved positions before copying visibility, trace colors and custom headers into
 * the shared table parameters. CSV and PRJ export and import run on the thread pool, converting
 * between table rows and export records while reporting progress and status text, and CloseApp
 * saves, if asked, before shutting down the window dispatchers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelviLin.Business;
using BelviLin.Communications;
using BelviLin.Models;
using BelviLin.UI.Windows;
using Newtonsoft.Json;
using ColumnDefinition = BelviLin.Models.ColumnDefinition;

namespace BelviLin.Services.Implementations
{
    /// <summary>
    /// Application service managing global settings and runtime state.
    /// </summary>
    public class AppService
    {
        /// <summary>
        /// Gets the singleton instance of the AppService.
        /// </summary>
        public static AppService Instance => _instance.Value;

        /// <summary>
        /// Lazy with its default mode creates the instance on first access to Instance and
        /// publishes a single instance even when several threads race for it; until then none of
        /// the instance-field defaults or file paths below are evaluated.
        /// </summary>
        private static readonly Lazy<AppService> _instance = new(() => new AppService());

        /// <summary>
        /// Gets information about the PELSALOR device.
        /// </summary>
        public PelsalorDevice PelsalorDevice { get; } = new();

        /// <summary>
        /// Gets or sets a value indicating whether debug mode is enabled.
        /// </summary>
        public bool DebugMode;

        /// <summary>
        /// Gets or sets a value indicating whether to display the haze plate.
        /// </summary>
        public bool HazePlate;

        /// <summary>
        /// Gets or sets a value indicating whether remote mode is enabled.
        /// </summary>
        public bool RemoteMode;

        /// <summary>
        /// Enable or disable the ASTM functionality.
        /// </summary>
        public const bool AstmEnabled = true;

        /// <summary>
        /// Enable or disable the vertical ROIs functionality.
        /// </summary>
        public const bool VerticalRoisEnabled = true;

        /// <summary>
        /// Enable or disable the horizontal ROIs functionality.
        /// </summary>
        public const bool HorizontalRoisEnabled = true;

        /// <summary>
        /// Gets or sets a value indicating whether sharpness is swapped to clarity.
        /// </summary>
        public bool SwapSharpnessToClarity;

        /// <summary>
        /// Gets or sets a value indicating whether transmission is swapped to waviness.
        /// </summary>
        public bool SwapTransmissionToWaviness;

        /// <summary>
        /// Gets or sets alignment on measure selection.
        /// </summary>
        public bool AutoAlignOnMeasure;

        /// <summary>
        /// Gets or sets expose on measure selection.
        /// </summary>
        public bool AutoExposeOnMeasure;

        /// <summary>
        /// Gets or sets a value indicating whether sounds are disabled.
        /// </summary>
        public bool DisableSounds;

        /// <summary>
        /// Total number of samples to average taring data.
        /// </summary>
        public const int SamplesPerTare = 10;

        /// <summary>
        /// Index of the delimiter used in the exported data.
        /// </summary>
        public int DelimiterIndex;

        /// <summary>
        /// Maximum number of batch items allowed.
        /// </summary>
        public const int BatchLimit = 200;

        /// <summary>
        /// Gets the local app data path, the path inside ApplicatioData folder for this application.
        /// </summary>
        public static string LocalAppData => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            UpdateService.CompanyName.Replace(".", ""), UpdateService.ProductName);

        /// <summary>
        /// Each path is built once, when the instance is created, from LocalAppData; the folder
        /// itself is only created on save through Directory.CreateDirectory, so the generic, device
        /// and table loaders check for their files first and treat a missing file as no saved
        /// state.
        /// </summary>
        private readonly string _userTableSettingsFilePath = Path.Combine(LocalAppData, "UserTableSettings.json");
        private readonly string _userDeviceConfigurationFilePath = Path.Combine(LocalAppData, "UserDeviceConfiguration.json");
        private readonly string _userGenericSettingsFilePath = Path.Combine(LocalAppData, "UserGenericSettings.json");
        /// <summary>
        /// Handed to Save_PRJ and Load_PRJ as a path and removed with a recursive Directory.Delete
        /// when the results table is empty on save, so it is handled as a folder rather than a
        /// single file.
        /// </summary>
        private readonly string _userBackupData = Path.Combine(LocalAppData, "ProjectBackup");

        /// <summary>
        /// Starting pixels-per-millimetre value, used only until GetDeviceSettings copies the
        /// device's own value over it; both ROI sizes derived below scale linearly with it.
        /// </summary>
        private double _pixelsPerMm = 83.25;

        /// <summary>
        /// Loads device-specific settings.
        /// </summary>
        public int GetDeviceSettings()
        {
            // Any exception from the steps below becomes the return value 1, and steps already
            // done stay applied; for example the crop offsets may already be copied when a later
            // assignment throws.
            try
            {
                // A null crop set leaves whatever ImageProcessing already holds instead of
                // clearing it.
                if (PelsalorDevice.ImageCropData != null)
                    ImageProcessing.ImageCropOffsets = PelsalorDevice.ImageCropData;

                // The device value replaces the starting value for every later conversion, so the
                // two sizes below always use the device's scale.
                _pixelsPerMm = PelsalorDevice.PixelsPerMm;

                // The graticule square size is converted to pixels, truncated toward zero by the
                // int cast, and then reduced by the modifier. Example: a 2 mm square at 83.25
                // px/mm gives 166.5, cast to 166, and a modifier of 6 leaves 160. Truncation
                // happens before the subtraction, so the modifier always works on a whole number
                // of pixels.
                PelsalorDevice.TransmissionRoiSize = (int)(PelsalorDevice.GraticuleSquareSize * _pixelsPerMm) - PelsalorDevice.TransmissionRoiSizeMod;
                // Same millimetre-to-pixel conversion with truncation and no offset: a modifier of
                // 1.5 at 83.25 px/mm gives 124.875, stored as 124.
                PelsalorDevice.RoiHeight = (int)(PelsalorDevice.RoiHeightModifier * _pixelsPerMm);

                // Callers read 0 as success and 1 as failure instead of catching exceptions.
                return 0; // Success
            }
            catch
            {
                // Every kind of exception maps to the same code, so the caller cannot tell which
                // step failed.
                return 1; // Failure
            }
        }

        /// <summary>
        /// Writes every persisted store in a fixed order; the three synchronous writes finish
        /// before the backup starts. The table layout and the backup both read the main window's
        /// results list, so this has to run while the main window and its dispatcher are still
        /// alive, which is why CloseApp calls it before shutting them down. An exception in any
        /// step stops the remaining ones.
        /// </summary>
        private async Task SavePersistentSettings()
        {
            // Runs first; if the results view is not a GridView this step writes nothing and the
            // earlier layout file stays on disk unchanged.
            SaveUserTableSettings();
            // Writes the primary and external device lists exactly as EthernetCommunications holds
            // them at this moment.
            SaveUserDeviceConfiguration();
            // Captures the measurement, export and network options held on this instance.
            SaveUserGenericSettings();
            // Awaited last because it runs Save_PRJ on the thread pool, and the caller must not go
            // on, for example to shut dispatchers down, before the backup has been written or
            // removed.
            await SaveUserProjectBackup();
        }

        /// <summary>
        /// Takes the current values of several instance fields plus the network receiving port,
        /// puts them into one record and overwrites the file with indented JSON. Flags such as
        /// DebugMode, HazePlate, RemoteMode and the two swap options are not copied into the record
        /// here, so they start from their declared values on every run.
        /// </summary>
        private void SaveUserGenericSettings()
        {
            // The port is read from EthernetCommunications rather than from this class, so the
            // saved value is whatever the communication layer holds at save time;
            // LoadUserGenericSettings writes it back to the same place.
            var data = new UserGenericSettings
            {
                MeasurementDelay = MeasurementDelay,
                DelimiterIndex = DelimiterIndex,
                AutoAlignOnMeasure = AutoAlignOnMeasure,
                AutoExposeOnMeasure = AutoExposeOnMeasure,
                ImagesPerSample = ImagesPerSample,
                DisableSounds = DisableSounds,
                ImagesEnabled = ImagesEnabled,
                StaticNetworkPort = EthernetCommunications.ReceivingPort
            };

            // Creates the local app data folder on first save and does nothing when it already
            // exists; the null-forgiving operator relies on the path having a parent folder, which
            // Path.Combine with a file name provides.
            Directory.CreateDirectory(Path.GetDirectoryName(_userGenericSettingsFilePath)!);
            // WriteAllText replaces the whole file, so nothing from an earlier file is merged into
            // the new one.
            File.WriteAllText(_userGenericSettingsFilePath, JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        /// <summary>
        /// Snapshots the results grid's column positions together with the visibility, trace colors
        /// and custom headers from TableParams, and writes them as a JSON list of column
        /// definitions.
        /// </summary>
        private void SaveUserTableSettings()
        {
            // The pattern match also binds gridView; with any other view type nothing is saved and
            // the earlier layout stays on disk.
            if (MainWindow.Main.LstVw_Previouse_Results.View is not GridView gridView)
                return;

            // Copying into an array gives MapTableParamsToColumnDefinitions a fixed snapshot of
            // the current column order that it can search with Array.FindIndex.
            var columns = new GridViewColumn[gridView.Columns.Count];
            // CopyTo fills the array in the grid's present display order, so each array index
            // equals a column's on-screen position.
            gridView.Columns.CopyTo(columns, 0);

            // Resource keys of every column style the layout knows about. A column whose header
            // style is not named here is not saved at all, and the order of this array only sets
            // the order of entries in the file, not where columns sit on screen.
            var columnStyles = new[]
            {
                "InstrumentSnColumnStyle", "BatchNameColumnStyle",
                "SColumnStyle", "SHColumnStyle", "SH1ColumnStyle", "SH2ColumnStyle", "SH3ColumnStyle", "SH4ColumnStyle",
                "SVColumnStyle", "SV1ColumnStyle", "SV2ColumnStyle", "SV3ColumnStyle",
                "VTColumnStyle", "DTColumnStyle", "TTColumnStyle", "T1ColumnStyle", "T2ColumnStyle", "T3ColumnStyle",
                "HColumnStyle", "HHColumnStyle", "HH1ColumnStyle", "HH2ColumnStyle", "HH3ColumnStyle", "HH4ColumnStyle",
                "HVColumnStyle", "HV1ColumnStyle", "HV2ColumnStyle", "HV3ColumnStyle",
                "WColumnStyle", "WHColumnStyle", "WH1ColumnStyle", "WH2ColumnStyle", "WH3ColumnStyle", "WH4ColumnStyle",
                "WVColumnStyle", "WV1ColumnStyle", "WV2ColumnStyle", "WV3ColumnStyle",
                "CColumnStyle", "CHColumnStyle", "CH1ColumnStyle", "CH2ColumnStyle", "CH3ColumnStyle", "CH4ColumnStyle",
                "CVColumnStyle", "CV1ColumnStyle", "CV2ColumnStyle", "CV3ColumnStyle",
                "DistanceColumnStyle", "TimeColumnStyle", "DateColumnStyle", "CommentColumnStyle",
                "AstmColumnStyle", "AutoExposureColumnStyle", "AutoAlignmentColumnStyle", "UserColumn1Style", "UserColumn2Style", "UserColumn3Style", "UserColumn4Style",
                "UserColumn5Style", "UserColumn6Style", "UserColumn7Style", "UserColumn8Style", "UserColumn9Style", "UserColumn10Style",
                "CheckedStyle"
            };

            // Produces one definition per style name in the array, including styles that match no
            // column.
            var columnDefinition = MapTableParamsToColumnDefinitions(columns, columnStyles);

            Directory.CreateDirectory(Path.GetDirectoryName(_userTableSettingsFilePath)!);
            // Indented JSON of the whole definition list, overwriting any earlier layout.
            File.WriteAllText(_userTableSettingsFilePath, JsonConvert.SerializeObject(columnDefinition, Formatting.Indented));
        }

        /// <summary>
        /// Keeps the backup in step with the table: a non-empty results list is written out as a
        /// project, and an empty one removes any earlier backup so an older set of rows does not
        /// come back on the next LoadUserProjectBackup.
        /// </summary>
        private async Task SaveUserProjectBackup()
        {
            if (MainWindow.Main.LstVw_Previouse_Results.Items.Count > 0)
            {
                // Save_PRJ's 0 or 1 result is not checked here; a failed save shows "Saving
                // Failed!" in the status text but does not stop the caller.
                await Save_PRJ(_userBackupData);
            }
            else
            {
                // The existence check avoids the DirectoryNotFoundException that Directory.Delete
                // throws for a missing folder; true removes the folder's contents recursively.
                if (Directory.Exists(_userBackupData))
                    Directory.Delete(_userBackupData, true);
            }
        }

        /// <summary>
        /// Builds one ColumnDefinition per style name, in styleNames order, pairing the column's
        /// current position in the grid with the visibility, trace color and custom header held in
        /// the shared TableParams. The position is -1 whenever the style cannot be tied to a
        /// column.
        /// </summary>
        private List<ColumnDefinition> MapTableParamsToColumnDefinitions(GridViewColumn[] columns, string[] styleNames)
        {
            // Filled in the same order as styleNames, whatever order the columns have on screen.
            var columnDefinitions = new List<ColumnDefinition>();

            // ReSharper disable once LoopCanBePartlyConvertedToQuery
            foreach (var style in styleNames)
            {
                // Looks the key up through the main window's resources and beyond; TryFindResource
                // returns null instead of throwing for an unknown key, and the as cast also yields
                // null when the resource exists but is not a Style.
                var styleRes = MainWindow.Main.TryFindResource(style) as Style;
                // -1 marks "no column found" and is the value the load side later skips when
                // reordering.
                var index = -1;

                // Matches by reference, so a column belongs to a style only if its
                // HeaderContainerStyle is that very Style object. Index stays -1 when the resource
                // is absent or when no column uses it, for example a style defined in resources
                // but not attached to any column.
                if (styleRes != null)
                    index = Array.FindIndex(columns, col => col.HeaderContainerStyle == styleRes);

                // Defaults used by any style without a case below: not visible, empty header and a
                // white trace. Among the listed names AutoAlignmentColumnStyle and CheckedStyle
                // have no case, so they are always saved with these defaults.
                var isVisible = false;
                var customHeaderText = string.Empty;
                var traceColor = Colors.White;

                // Only measurement columns carry a trace color and only the user columns carry a
                // custom header; the others record visibility alone. The names here must stay the
                // same as in ApplyColumnSettingsToTableParams, which reads the same values back by
                // name.
                switch (style)
                {
                    // Batch name and instrument serial columns have no trace, so traceColor keeps
                    // its white default for them.
                    case "BatchNameColumnStyle":
                        isVisible = UiControls.Instance.TableParams.BatchNameVisible;
                        break;
                    case "InstrumentSnColumnStyle":
                        isVisible = UiControls.Instance.TableParams.InstrumentSnVisible;
                        break;
                    // From here to CV3, every measurement column saves both its visibility flag
                    // and the color used for its trace.
                    case "SColumnStyle":
                        isVisible = UiControls.Instance.TableParams.SVisible;
                        traceColor = UiControls.Instance.TableParams.STraceColor;
                        break;
                    case "SHColumnStyle":
                        isVisible = UiControls.Instance.TableParams.ShVisible;
                        traceColor = UiControls.Instance.TableParams.ShTraceColor;
                        break;
                    case "SH1ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Sh1Visible;
                        traceColor = UiControls.Instance.TableParams.Sh1TraceColor;
                        break;
                    case "SH2ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Sh2Visible;
                        traceColor = UiControls.Instance.TableParams.Sh2TraceColor;
                        break;
                    case "SH3ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Sh3Visible;
                        traceColor = UiControls.Instance.TableParams.Sh3TraceColor;
                        break;
                    case "SH4ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Sh4Visible;
                        traceColor = UiControls.Instance.TableParams.Sh4TraceColor;
                        break;
                    case "SVColumnStyle":
                        isVisible = UiControls.Instance.TableParams.SvVisible;
                        traceColor = UiControls.Instance.TableParams.SvTraceColor;
                        break;
                    case "SV1ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Sv1Visible;
                        traceColor = UiControls.Instance.TableParams.Sv1TraceColor;
                        break;
                    case "SV2ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Sv2Visible;
                        traceColor = UiControls.Instance.TableParams.Sv2TraceColor;
                        break;
                    case "SV3ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Sv3Visible;
                        traceColor = UiControls.Instance.TableParams.Sv3TraceColor;
                        break;
                    case "VTColumnStyle":
                        isVisible = UiControls.Instance.TableParams.VtVisible;
                        traceColor = UiControls.Instance.TableParams.VtTraceColor;
                        break;
                    case "DTColumnStyle":
                        isVisible = UiControls.Instance.TableParams.DtVisible;
                        traceColor = UiControls.Instance.TableParams.DtTraceColor;
                        break;
                    case "TTColumnStyle":
                        isVisible = UiControls.Instance.TableParams.TtVisible;
                        traceColor = UiControls.Instance.TableParams.TtTraceColor;
                        break;
                    case "T1ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.T1Visible;
                        traceColor = UiControls.Instance.TableParams.T1TraceColor;
                        break;
                    case "T2ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.T2Visible;
                        traceColor = UiControls.Instance.TableParams.T2TraceColor;
                        break;
                    case "T3ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.T3Visible;
                        traceColor = UiControls.Instance.TableParams.T3TraceColor;
                        break;
                    case "HColumnStyle":
                        isVisible = UiControls.Instance.TableParams.HVisible;
                        traceColor = UiControls.Instance.TableParams.HTraceColor;
                        break;
                    case "HHColumnStyle":
                        isVisible = UiControls.Instance.TableParams.HhVisible;
                        traceColor = UiControls.Instance.TableParams.HhTraceColor;
                        break;
                    case "HH1ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Hh1Visible;
                        traceColor = UiControls.Instance.TableParams.Hh1TraceColor;
                        break;
                    case "HH2ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Hh2Visible;
                        traceColor = UiControls.Instance.TableParams.Hh2TraceColor;
                        break;
                    case "HH3ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Hh3Visible;
                        traceColor = UiControls.Instance.TableParams.Hh3TraceColor;
                        break;
                    case "HH4ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Hh4Visible;
                        traceColor = UiControls.Instance.TableParams.Hh4TraceColor;
                        break;
                    case "HVColumnStyle":
                        isVisible = UiControls.Instance.TableParams.HvVisible;
                        traceColor = UiControls.Instance.TableParams.HvTraceColor;
                        break;
                    case "HV1ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Hv1Visible;
                        traceColor = UiControls.Instance.TableParams.Hv1TraceColor;
                        break;
                    case "HV2ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Hv2Visible;
                        traceColor = UiControls.Instance.TableParams.Hv2TraceColor;
                        break;
                    case "HV3ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Hv3Visible;
                        traceColor = UiControls.Instance.TableParams.Hv3TraceColor;
                        break;
                    case "WColumnStyle":
                        isVisible = UiControls.Instance.TableParams.WVisible;
                        traceColor = UiControls.Instance.TableParams.WTraceColor;
                        break;
                    case "WHColumnStyle":
                        isVisible = UiControls.Instance.TableParams.WhVisible;
                        traceColor = UiControls.Instance.TableParams.WhTraceColor;
                        break;
                    case "WH1ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Wh1Visible;
                        traceColor = UiControls.Instance.TableParams.Wh1TraceColor;
                        break;
                    case "WH2ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Wh2Visible;
                        traceColor = UiControls.Instance.TableParams.Wh2TraceColor;
                        break;
                    case "WH3ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Wh3Visible;
                        traceColor = UiControls.Instance.TableParams.Wh3TraceColor;
                        break;
                    case "WH4ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Wh4Visible;
                        traceColor = UiControls.Instance.TableParams.Wh4TraceColor;
                        break;
                    case "WVColumnStyle":
                        isVisible = UiControls.Instance.TableParams.WvVisible;
                        traceColor = UiControls.Instance.TableParams.WvTraceColor;
                        break;
                    case "WV1ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Wv1Visible;
                        traceColor = UiControls.Instance.TableParams.Wv1TraceColor;
                        break;
                    case "WV2ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Wv2Visible;
                        traceColor = UiControls.Instance.TableParams.Wv2TraceColor;
                        break;
                    case "WV3ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Wv3Visible;
                        traceColor = UiControls.Instance.TableParams.Wv3TraceColor;
                        break;
                    case "CColumnStyle":
                        isVisible = UiControls.Instance.TableParams.CVisible;
                        traceColor = UiControls.Instance.TableParams.CTraceColor;
                        break;
                    case "CHColumnStyle":
                        isVisible = UiControls.Instance.TableParams.ChVisible;
                        traceColor = UiControls.Instance.TableParams.ChTraceColor;
                        break;
                    case "CH1ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Ch1Visible;
                        traceColor = UiControls.Instance.TableParams.Ch1TraceColor;
                        break;
                    case "CH2ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Ch2Visible;
                        traceColor = UiControls.Instance.TableParams.Ch2TraceColor;
                        break;
                    case "CH3ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Ch3Visible;
                        traceColor = UiControls.Instance.TableParams.Ch3TraceColor;
                        break;
                    case "CH4ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Ch4Visible;
                        traceColor = UiControls.Instance.TableParams.Ch4TraceColor;
                        break;
                    case "CVColumnStyle":
                        isVisible = UiControls.Instance.TableParams.CvVisible;
                        traceColor = UiControls.Instance.TableParams.CvTraceColor;
                        break;
                    case "CV1ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Cv1Visible;
                        traceColor = UiControls.Instance.TableParams.Cv1TraceColor;
                        break;
                    case "CV2ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Cv2Visible;
                        traceColor = UiControls.Instance.TableParams.Cv2TraceColor;
                        break;
                    case "CV3ColumnStyle":
                        isVisible = UiControls.Instance.TableParams.Cv3Visible;
                        traceColor = UiControls.Instance.TableParams.Cv3TraceColor;
                        break;
                    // Distance, time, date, comment, ASTM and auto-exposure columns record
                    // visibility only and keep the white default color.
                    case "DistanceColumnStyle":
                        isVisible = UiControls.Instance.TableParams.DistanceVisible;
                        break;
                    case "TimeColumnStyle":
                        isVisible = UiControls.Instance.TableParams.TimeVisible;
                        break;
                    case "DateColumnStyle":
                        isVisible = UiControls.Instance.TableParams.DateVisible;
                        break;
                    case "CommentColumnStyle":
                        isVisible = UiControls.Instance.TableParams.CommentVisible;
                        break;
                    case "AstmColumnStyle":
                        isVisible = UiControls.Instance.TableParams.AstmVisible;
                        break;
                    case "AutoExposureColumnStyle":
                        isVisible = UiControls.Instance.TableParams.AutoExposureVisible;
                        break;
                    // User columns also store their header text, so a renamed column keeps its
                    // name after a restart once ApplyColumnSettingsToTableParams copies it back.
                    case "UserColumn1Style":
                        isVisible = UiControls.Instance.TableParams.UserColumn1Visible;
                        customHeaderText = UiControls.Instance.TableParams.UserColumn1Header;
                        break;
                    case "UserColumn2Style":
                        isVisible = UiControls.Instance.TableParams.UserColumn2Visible;
                        customHeaderText = UiControls.Instance.TableParams.UserColumn2Header;
                        break;
                    case "UserColumn3Style":
                        isVisible = UiControls.Instance.TableParams.UserColumn3Visible;
                        customHeaderText = UiControls.Instance.TableParams.UserColumn3Header;
                        break;
                    case "UserColumn4Style":
                        isVisible = UiControls.Instance.TableParams.UserColumn4Visible;
                        customHeaderText = UiControls.Instance.TableParams.UserColumn4Header;
                        break;
                    case "UserColumn5Style":
                        isVisible = UiControls.Instance.TableParams.UserColumn5Visible;
                        customHeaderText = UiControls.Instance.TableParams.UserColumn5Header;
                        break;
                    case "UserColumn6Style":
                        isVisible = UiControls.Instance.TableParams.UserColumn6Visible;
                        customHeaderText = UiControls.Instance.TableParams.UserColumn6Header;
                        break;
                    case "UserColumn7Style":
                        isVisible = UiControls.Instance.TableParams.UserColumn7Visible;
                        customHeaderText = UiControls.Instance.TableParams.UserColumn7Header;
                        break;
                    case "UserColumn8Style":
                        isVisible = UiControls.Instance.TableParams.UserColumn8Visible;
                        customHeaderText = UiControls.Instance.TableParams.UserColumn8Header;
                        break;
                    case "UserColumn9Style":
                        isVisible = UiControls.Instance.TableParams.UserColumn9Visible;
                        customHeaderText = UiControls.Instance.TableParams.UserColumn9Header;
                        break;
                    case "UserColumn10Style":
                        isVisible = UiControls.Instance.TableParams.UserColumn10Visible;
                        customHeaderText = UiControls.Instance.TableParams.UserColumn10Header;
                        break;
                }

                // The grid position found above travels with the name and visibility; the
                // initializer then sets the trace color and header, which hold defaults for styles
                // that do not use them.
                var columnDef = new ColumnDefinition(style, index, isVisible)
                {
                    TraceColor = traceColor,
                    CustomHeaderText = customHeaderText
                };
                // An entry is added for every style name, found or not, so the saved list always
                // has one entry per name in the array, some of them with index -1.
                columnDefinitions.Add(columnDef);
            }

            // The list is returned to SaveUserTableSettings, which serialises it unchanged.
            return columnDefinitions;
        }


        /// <summary>
        /// Serialises the two device lists as one JSON array whose first element is the primary
        /// list and second the external list; LoadUserDeviceConfiguration depends on that position
        /// order, so the two must change together.
        /// </summary>
        private void SaveUserDeviceConfiguration()
        {
            // Typed as a list of object so both device lists can sit side by side in one JSON
            // array without a wrapper type.
            IList<object> data =
            [
                EthernetCommunications.PrimaryDevices,
                EthernetCommunications.ExternalDevices
            ];

            // Creates the settings folder if this save runs before any other.
            Directory.CreateDirectory(Path.GetDirectoryName(_userDeviceConfigurationFilePath)!);
            // Overwrites the file with the indented array of the two device lists.
            File.WriteAllText(_userDeviceConfigurationFilePath, JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        /// <summary>
        /// Loads the persisted user settings, device configuration, table layout and project backup.
        /// </summary>
        public async Task LoadPersistentSettings()
        {
            // Generic settings come first, so the export delimiter and the receiving port are in
            // place before the other loaders run.
            LoadUserGenericSettings();
            // Device lists are restored next, independent of the table.
            LoadUserDeviceConfiguration();
            // Table layout is restored before the backup rows are loaded, so imported rows appear
            // in the restored column arrangement; when no layout file exists this step also saves
            // every store, including the backup step, before the next line runs.
            await LoadUserTableSettings();
            // Appends the backed-up rows to the results table through Load_PRJ.
            await LoadUserProjectBackup();
        }

        /// <summary>
        /// A missing file, or JSON that deserialises to null, leaves every field at its declared
        /// value, such as MeasurementDelay 2000 and ImagesPerSample 3. Malformed JSON makes
        /// JsonConvert throw, and the exception leaves this method and LoadPersistentSettings
        /// before the later load steps run.
        /// </summary>
        private void LoadUserGenericSettings()
        {
            // No saved file counts as nothing to restore, not as an error.
            if (!File.Exists(_userGenericSettingsFilePath)) return;

            // Reads the whole file into memory and maps it onto a UserGenericSettings record.
            var data = JsonConvert.DeserializeObject<UserGenericSettings>(File.ReadAllText(_userGenericSettingsFilePath));

            // A file containing only the JSON literal null deserialises to null and is treated the
            // same as a missing file.
            if (data == null) return;

            // Values are copied one by one, so a property absent from the file takes the value the
            // new UserGenericSettings record was created with, which need not match the field's
            // default here.
            MeasurementDelay = data.MeasurementDelay;
            AutoAlignOnMeasure = data.AutoAlignOnMeasure;
            AutoExposeOnMeasure = data.AutoExposeOnMeasure;
            ImagesPerSample = data.ImagesPerSample;
            DisableSounds = data.DisableSounds;
            ImagesEnabled = data.ImagesEnabled;

            // The index is stored as it is, and SetDelimiter is called with it.
            DelimiterIndex = data.DelimiterIndex;
            // DataImportExport gets the restored index straight away, so exports use the delimiter
            // chosen last time without the user picking it again.
            DataImportExport.SetDelimiter(DelimiterIndex);

            // Restores the port into the communication layer, the counterpart of
            // SaveUserGenericSettings reading it from there.
            EthernetCommunications.ReceivingPort = data.StaticNetworkPort;
        }

        /// <summary>
        /// Restores column order, visibility, trace colors and custom headers from the layout file,
        /// or on a first run applies a default set of visible columns and writes all settings.
        /// </summary>
        private async Task LoadUserTableSettings()
        {
            // First run: only the columns set below are switched on, and every other visibility
            // flag keeps whatever TableParams already holds.
            if (!File.Exists(_userTableSettingsFilePath))
            {
                // Batch name, instrument serial, the S, H, VT, C and W measurement columns and the
                // comment column form the default visible set.
                UiControls.Instance.TableParams.BatchNameVisible = true;
                UiControls.Instance.TableParams.InstrumentSnVisible = true;
                UiControls.Instance.TableParams.SVisible = true;
                UiControls.Instance.TableParams.HVisible = true;
                UiControls.Instance.TableParams.VtVisible = true;
                UiControls.Instance.TableParams.CVisible = true;
                UiControls.Instance.TableParams.WVisible = true;
                UiControls.Instance.TableParams.CommentVisible = true;

                // Saving at once creates the layout file, so the next start takes the restore path
                // below. This runs SavePersistentSettings in full, so the device, generic and
                // backup steps also run at this point, before LoadUserProjectBackup.
                await SavePersistentSettings();

                // The restore steps below are skipped here, because the layout just written
                // matches the grid as it already is.
                return;
            }

            // Reads the saved definitions; each Name is a style resource key and each Order the
            // column position recorded at save time.
            var columnDefinitions = JsonConvert.DeserializeObject<List<ColumnDefinition>>(File.ReadAllText(_userTableSettingsFilePath));

            // A file containing the JSON literal null yields a null list; in that case neither
            // column order nor TableParams is changed.
            if (columnDefinitions == null)
                return;

            // Sorting by Order lets each Move place a column into a slot whose left-hand
            // neighbours are already in their final place. Example with saved orders A=0, B=1 and
            // current columns [B, A]: A is found at 1 and moved to 0, giving [A, B]; B is then at
            // 1 already and left alone. Definitions with Order -1 sort first and are skipped by
            // the check below.
            foreach (var colDef in columnDefinitions.OrderBy(c => c.Order))
            {
                // Resolves the saved name to the same Style object the columns reference; an
                // unknown key or a non-Style resource gives null.
                var style = MainWindow.Main.TryFindResource(colDef.Name) as Style;

                // The position is searched anew on every pass, because earlier moves shift other
                // columns. The cast expects a GridView and throws InvalidCastException for any
                // other view type.
                var currentOrder = Array.FindIndex(((GridView)MainWindow.Main.LstVw_Previouse_Results.View).Columns.ToArray(),
                    x => x.HeaderContainerStyle == style);

                // Saved position, taken from the column's place at save time.
                var targetOrder = colDef.Order;

                // Skips names that no longer match a column (current -1) and entries saved without
                // a position (target -1). Move throws ArgumentOutOfRangeException if the target
                // lies past the last column, for example a file saved from a grid with more
                // columns.
                if (currentOrder != targetOrder && currentOrder >= 0 && targetOrder >= 0)
                    ((GridView)MainWindow.Main.LstVw_Previouse_Results.View).Columns.Move(currentOrder, targetOrder);
            }

            // Visibility, colors and headers are applied after all moves, and are applied even to
            // entries that could not be placed.
            ApplyColumnSettingsToTableParams(columnDefinitions);

            // The same list object that drove the reordering is stored on TableParams.
            UiControls.Instance.TableParams.ColumnPositions = columnDefinitions;
        }

        /// <summary>
        /// Loads the backup through the same Load_PRJ path as a project the user opens, so rows are
        /// added after whatever PreviousResults already holds and are marked checked.
        /// </summary>
        private async Task LoadUserProjectBackup()
        {
            // Load_PRJ reports failure only through the status text, so a missing or unreadable
            // backup does not stop startup here.
            await Load_PRJ(_userBackupData);
        }

        /// <summary>
        /// Inverse of the switch in MapTableParamsToColumnDefinitions: each name sets the same
        /// visibility, trace color or header property that the save side read. Names with no case,
        /// such as AutoAlignmentColumnStyle, CheckedStyle or any unknown name in the file, change
        /// nothing.
        /// </summary>
        private void ApplyColumnSettingsToTableParams(List<ColumnDefinition> columnDefinitions)
        {
            // Runs in file order; if a name appears twice, the later entry's values win.
            foreach (var colDef in columnDefinitions)
                switch (colDef.Name)
                {
                    // Batch name and instrument serial restore visibility only, mirroring what the
                    // save side stored for them.
                    case "BatchNameColumnStyle":
                        UiControls.Instance.TableParams.BatchNameVisible = colDef.IsVisible;
                        break;
                    case "InstrumentSnColumnStyle":
                        UiControls.Instance.TableParams.InstrumentSnVisible = colDef.IsVisible;
                        break;
                    // Measurement columns restore both the visibility flag and the saved trace
                    // color.
                    case "SColumnStyle":
                        UiControls.Instance.TableParams.SVisible = colDef.IsVisible;
                        UiControls.Instance.TableParams.STraceColor = colDef.TraceColor;
                        break;
                    case "SHColumnStyle":
                        UiControls.Instance.TableParams.ShVisible = colDef.IsVisible;
                        UiControls.Instance.TableParams.ShTraceColor = colDef.TraceColor;
                        break;
                    case "SH1ColumnStyle":
                        UiControls.Instance.TableParams.Sh1Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Sh1TraceColor = colDef.TraceColor;
                        break;
                    case "SH2ColumnStyle":
                        UiControls.Instance.TableParams.Sh2Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Sh2TraceColor = colDef.TraceColor;
                        break;
                    case "SH3ColumnStyle":
                        UiControls.Instance.TableParams.Sh3Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Sh3TraceColor = colDef.TraceColor;
                        break;
                    case "SH4ColumnStyle":
                        UiControls.Instance.TableParams.Sh4Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Sh4TraceColor = colDef.TraceColor;
                        break;
                    case "SVColumnStyle":
                        UiControls.Instance.TableParams.SvVisible = colDef.IsVisible;
                        UiControls.Instance.TableParams.SvTraceColor = colDef.TraceColor;
                        break;
                    case "SV1ColumnStyle":
                        UiControls.Instance.TableParams.Sv1Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Sv1TraceColor = colDef.TraceColor;
                        break;
                    case "SV2ColumnStyle":
                        UiControls.Instance.TableParams.Sv2Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Sv2TraceColor = colDef.TraceColor;
                        break;
                    case "SV3ColumnStyle":
                        UiControls.Instance.TableParams.Sv3Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Sv3TraceColor = colDef.TraceColor;
                        break;
                    case "VTColumnStyle":
                        UiControls.Instance.TableParams.VtVisible = colDef.IsVisible;
                        UiControls.Instance.TableParams.VtTraceColor = colDef.TraceColor;
                        break;
                    case "DTColumnStyle":
                        UiControls.Instance.TableParams.DtVisible = colDef.IsVisible;
                        UiControls.Instance.TableParams.DtTraceColor = colDef.TraceColor;
                        break;
                    case "TTColumnStyle":
                        UiControls.Instance.TableParams.TtVisible = colDef.IsVisible;
                        UiControls.Instance.TableParams.TtTraceColor = colDef.TraceColor;
                        break;
                    case "T1ColumnStyle":
                        UiControls.Instance.TableParams.T1Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.T1TraceColor = colDef.TraceColor;
                        break;
                    case "T2ColumnStyle":
                        UiControls.Instance.TableParams.T2Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.T2TraceColor = colDef.TraceColor;
                        break;
                    case "T3ColumnStyle":
                        UiControls.Instance.TableParams.T3Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.T3TraceColor = colDef.TraceColor;
                        break;
                    case "HColumnStyle":
                        UiControls.Instance.TableParams.HVisible = colDef.IsVisible;
                        UiControls.Instance.TableParams.HTraceColor = colDef.TraceColor;
                        break;
                    case "HHColumnStyle":
                        UiControls.Instance.TableParams.HhVisible = colDef.IsVisible;
                        UiControls.Instance.TableParams.HhTraceColor = colDef.TraceColor;
                        break;
                    case "HH1ColumnStyle":
                        UiControls.Instance.TableParams.Hh1Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Hh1TraceColor = colDef.TraceColor;
                        break;
                    case "HH2ColumnStyle":
                        UiControls.Instance.TableParams.Hh2Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Hh2TraceColor = colDef.TraceColor;
                        break;
                    case "HH3ColumnStyle":
                        UiControls.Instance.TableParams.Hh3Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Hh3TraceColor = colDef.TraceColor;
                        break;
                    case "HH4ColumnStyle":
                        UiControls.Instance.TableParams.Hh4Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Hh4TraceColor = colDef.TraceColor;
                        break;
                    case "HVColumnStyle":
                        UiControls.Instance.TableParams.HvVisible = colDef.IsVisible;
                        UiControls.Instance.TableParams.HvTraceColor = colDef.TraceColor;
                        break;
                    case "HV1ColumnStyle":
                        UiControls.Instance.TableParams.Hv1Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Hv1TraceColor = colDef.TraceColor;
                        break;
                    case "HV2ColumnStyle":
                        UiControls.Instance.TableParams.Hv2Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Hv2TraceColor = colDef.TraceColor;
                        break;
                    case "HV3ColumnStyle":
                        UiControls.Instance.TableParams.Hv3Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Hv3TraceColor = colDef.TraceColor;
                        break;
                    case "WColumnStyle":
                        UiControls.Instance.TableParams.WVisible = colDef.IsVisible;
                        UiControls.Instance.TableParams.WTraceColor = colDef.TraceColor;
                        break;
                    case "WHColumnStyle":
                        UiControls.Instance.TableParams.WhVisible = colDef.IsVisible;
                        UiControls.Instance.TableParams.WhTraceColor = colDef.TraceColor;
                        break;
                    case "WH1ColumnStyle":
                        UiControls.Instance.TableParams.Wh1Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Wh1TraceColor = colDef.TraceColor;
                        break;
                    case "WH2ColumnStyle":
                        UiControls.Instance.TableParams.Wh2Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Wh2TraceColor = colDef.TraceColor;
                        break;
                    case "WH3ColumnStyle":
                        UiControls.Instance.TableParams.Wh3Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Wh3TraceColor = colDef.TraceColor;
                        break;
                    case "WH4ColumnStyle":
                        UiControls.Instance.TableParams.Wh4Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Wh4TraceColor = colDef.TraceColor;
                        break;
                    case "WVColumnStyle":
                        UiControls.Instance.TableParams.WvVisible = colDef.IsVisible;
                        UiControls.Instance.TableParams.WvTraceColor = colDef.TraceColor;
                        break;
                    case "WV1ColumnStyle":
                        UiControls.Instance.TableParams.Wv1Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Wv1TraceColor = colDef.TraceColor;
                        break;
                    case "WV2ColumnStyle":
                        UiControls.Instance.TableParams.Wv2Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Wv2TraceColor = colDef.TraceColor;
                        break;
                    case "WV3ColumnStyle":
                        UiControls.Instance.TableParams.Wv3Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Wv3TraceColor = colDef.TraceColor;
                        break;
                    case "CColumnStyle":
                        UiControls.Instance.TableParams.CVisible = colDef.IsVisible;
                        UiControls.Instance.TableParams.CTraceColor = colDef.TraceColor;
                        break;
                    case "CHColumnStyle":
                        UiControls.Instance.TableParams.ChVisible = colDef.IsVisible;
                        UiControls.Instance.TableParams.ChTraceColor = colDef.TraceColor;
                        break;
                    case "CH1ColumnStyle":
                        UiControls.Instance.TableParams.Ch1Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Ch1TraceColor = colDef.TraceColor;
                        break;
                    case "CH2ColumnStyle":
                        UiControls.Instance.TableParams.Ch2Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Ch2TraceColor = colDef.TraceColor;
                        break;
                    case "CH3ColumnStyle":
                        UiControls.Instance.TableParams.Ch3Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Ch3TraceColor = colDef.TraceColor;
                        break;
                    case "CH4ColumnStyle":
                        UiControls.Instance.TableParams.Ch4Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Ch4TraceColor = colDef.TraceColor;
                        break;
                    case "CVColumnStyle":
                        UiControls.Instance.TableParams.CvVisible = colDef.IsVisible;
                        UiControls.Instance.TableParams.CvTraceColor = colDef.TraceColor;
                        break;
                    case "CV1ColumnStyle":
                        UiControls.Instance.TableParams.Cv1Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Cv1TraceColor = colDef.TraceColor;
                        break;
                    case "CV2ColumnStyle":
                        UiControls.Instance.TableParams.Cv2Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Cv2TraceColor = colDef.TraceColor;
                        break;
                    case "CV3ColumnStyle":
                        UiControls.Instance.TableParams.Cv3Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.Cv3TraceColor = colDef.TraceColor;
                        break;
                    case "DistanceColumnStyle":
                        UiControls.Instance.TableParams.DistanceVisible = colDef.IsVisible;
                        break;
                    case "TimeColumnStyle":
                        UiControls.Instance.TableParams.TimeVisible = colDef.IsVisible;
                        break;
                    case "DateColumnStyle":
                        UiControls.Instance.TableParams.DateVisible = colDef.IsVisible;
                        break;
                    case "CommentColumnStyle":
                        UiControls.Instance.TableParams.CommentVisible = colDef.IsVisible;
                        break;
                    case "AstmColumnStyle":
                        UiControls.Instance.TableParams.AstmVisible = colDef.IsVisible;
                        break;
                    case "AutoExposureColumnStyle":
                        UiControls.Instance.TableParams.AutoExposureVisible = colDef.IsVisible;
                        break;
                    // User columns restore the custom header text together with visibility; an
                    // empty saved header is copied as empty.
                    case "UserColumn1Style":
                        UiControls.Instance.TableParams.UserColumn1Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.UserColumn1Header = colDef.CustomHeaderText;
                        break;
                    case "UserColumn2Style":
                        UiControls.Instance.TableParams.UserColumn2Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.UserColumn2Header = colDef.CustomHeaderText;
                        break;
                    case "UserColumn3Style":
                        UiControls.Instance.TableParams.UserColumn3Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.UserColumn3Header = colDef.CustomHeaderText;
                        break;
                    case "UserColumn4Style":
                        UiControls.Instance.TableParams.UserColumn4Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.UserColumn4Header = colDef.CustomHeaderText;
                        break;
                    case "UserColumn5Style":
                        UiControls.Instance.TableParams.UserColumn5Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.UserColumn5Header = colDef.CustomHeaderText;
                        break;
                    case "UserColumn6Style":
                        UiControls.Instance.TableParams.UserColumn6Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.UserColumn6Header = colDef.CustomHeaderText;
                        break;
                    case "UserColumn7Style":
                        UiControls.Instance.TableParams.UserColumn7Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.UserColumn7Header = colDef.CustomHeaderText;
                        break;
                    case "UserColumn8Style":
                        UiControls.Instance.TableParams.UserColumn8Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.UserColumn8Header = colDef.CustomHeaderText;
                        break;
                    case "UserColumn9Style":
                        UiControls.Instance.TableParams.UserColumn9Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.UserColumn9Header = colDef.CustomHeaderText;
                        break;
                    case "UserColumn10Style":
                        UiControls.Instance.TableParams.UserColumn10Visible = colDef.IsVisible;
                        UiControls.Instance.TableParams.UserColumn10Header = colDef.CustomHeaderText;
                        break;
                }
        }

        /// <summary>
        /// Reads back the two-element array written by SaveUserDeviceConfiguration and replaces
        /// both device lists in EthernetCommunications.
        /// </summary>
        private void LoadUserDeviceConfiguration()
        {
            // Without a saved file the device lists keep whatever EthernetCommunications already
            // holds.
            if (!File.Exists(_userDeviceConfigurationFilePath)) return;

            // Deserialising to List<object> leaves each element as a Newtonsoft JSON token whose
            // ToString gives that list's JSON text for the typed deserialisation below.
            var data = JsonConvert.DeserializeObject<List<object>>(File.ReadAllText(_userDeviceConfigurationFilePath));

            // A null result or fewer than two elements leaves both device lists untouched, so a
            // partly written array replaces neither of them.
            if (data is not { Count: > 1 }) return;

            // Position 0 is always the primary list; ?? [] turns a null result into an empty list,
            // so the property is never set to null here.
            EthernetCommunications.PrimaryDevices =
                JsonConvert.DeserializeObject<List<Device>>(data[0].ToString() ?? string.Empty) ?? [];

            // Position 1 holds the external devices, matching the order used when saving.
            EthernetCommunications.ExternalDevices =
                JsonConvert.DeserializeObject<List<Device>>(data[1].ToString() ?? string.Empty) ?? [];
        }

        /// <summary>
        /// Converts checkbox list view items to data structure export objects.
        /// </summary>
        /// <param name="items">The list of items to convert.</param>
        /// <returns>A list of data structure export objects.</returns>
        public List<DataImportExport.DataExportStructure> Convert_To_Data_Structure(IList items)
        {
            // Turns checkbox list rows into export records and advances the progress bar once per
            // row.
            var current = 0;
            // Percentage each row adds. Example: 4 items give a step of 25, so the bar is set to
            // 25, 50, 75 and 100. An empty list divides to positive infinity without an exception,
            // and the loop body never uses it.
            var step = 100.0 / items.Count;

            // Filled in the same order as items, so the export keeps the list's row order.
            var data = new List<DataImportExport.DataExportStructure>();

            // The foreach casts each element to CheckBoxListViewItem, so an element of any other
            // type throws InvalidCastException.
            foreach (CheckBoxListViewItem item in items)
            {
                // current + 1 makes the last row report exactly 100 instead of stopping one step
                // short.
                UiControls.Instance.Update_Progress_Bar(step * (current + 1));
                // Field names match one to one except T_1, T_2 and T_3 on the row, which go to T1,
                // T2 and T3 on the record; Get_Import_Data maps them back the other way.
                data.Add(new()
                {
                    BatchName = item.BatchName,
                    Comment = item.Comment,
                    UserColumn1 = item.UserColumn1,
                    UserColumn2 = item.UserColumn2,
                    UserColumn3 = item.UserColumn3,
                    UserColumn4 = item.UserColumn4,
                    UserColumn5 = item.UserColumn5,
                    UserColumn6 = item.UserColumn6,
                    UserColumn7 = item.UserColumn7,
                    UserColumn8 = item.UserColumn8,
                    UserColumn9 = item.UserColumn9,
                    UserColumn10 = item.UserColumn10,
                    H = item.H,
                    Hh = item.Hh,
                    Hv = item.Hv,
                    Hh1 = item.Hh1,
                    Hh2 = item.Hh2,
                    Hh3 = item.Hh3,
                    Hh4 = item.Hh4,
                    Hv1 = item.Hv1,
                    Hv2 = item.Hv2,
                    Hv3 = item.Hv3,
                    S = item.S,
                    Sh = item.Sh,
                    Sv = item.Sv,
                    Sh1 = item.Sh1,
                    Sh2 = item.Sh2,
                    Sh3 = item.Sh3,
                    Sh4 = item.Sh4,
                    Sv1 = item.Sv1,
                    Sv2 = item.Sv2,
                    Sv3 = item.Sv3,
                    C = item.C,
                    Ch = item.Ch,
                    Cv = item.Cv,
                    Ch1 = item.Ch1,
                    Ch2 = item.Ch2,
                    Ch3 = item.Ch3,
                    Ch4 = item.Ch4,
                    Cv1 = item.Cv1,
                    Cv2 = item.Cv2,
                    Cv3 = item.Cv3,
                    W = item.W,
                    Wh = item.Wh,
                    Wv = item.Wv,
                    Wh1 = item.Wh1,
                    Wh2 = item.Wh2,
                    Wh3 = item.Wh3,
                    Wh4 = item.Wh4,
                    Wv1 = item.Wv1,
                    Wv2 = item.Wv2,
                    Wv3 = item.Wv3,
                    Vt = item.Vt,
                    Dt = item.Dt,
                    Tt = item.Tt,
                    T1 = item.T_1,
                    T2 = item.T_2,
                    T3 = item.T_3,
                    Date = item.Date,
                    Time = item.Time,
                    Image = item.Image,
                    Distance = item.Distance,
                    Astm = item.Astm,
                    AutoAlignment = item.AutoAlignment,
                    AutoExposure = item.AutoExposure,
                    InstrumentSn = item.InstrumentSn
                });

                // Counts rows converted so far, driving the next progress value.
                current++;
            }

            // Caller owns the new list; the rows themselves are not changed.
            return data;
        }

        private List<DataImportExport.DataExportStructure> Get_Export_Data()
        {
            // Same conversion as Convert_To_Data_Structure but over every row in PreviousResults,
            // checked or not; both Save_CSV and Save_PRJ use it.
            var current = 0;
            // With 200 rows each step is 0.5 percent; an empty table gives infinity, which is
            // never used because the loop does not run.
            var step = 100.0 / UiControls.Instance.TableParams.PreviousResults.Count;

            // One record per row, in table order.
            var data = new List<DataImportExport.DataExportStructure>();

            // Runs inside the Task.Run started by Save_CSV or Save_PRJ, so it iterates on a
            // thread-pool thread.
            foreach (var item in UiControls.Instance.TableParams.PreviousResults)
            {
                // Progress reaches 100 on the last row, just before the file write begins.
                UiControls.Instance.Update_Progress_Bar(step * (current + 1));
                // Record field order differs slightly from Convert_To_Data_Structure, but both set
                // the same fields from the same row properties.
                data.Add(new DataImportExport.DataExportStructure
                {
                    BatchName = item.BatchName,
                    Comment = item.Comment,
                    UserColumn1 = item.UserColumn1,
                    UserColumn2 = item.UserColumn2,
                    UserColumn3 = item.UserColumn3,
                    UserColumn4 = item.UserColumn4,
                    UserColumn5 = item.UserColumn5,
                    UserColumn6 = item.UserColumn6,
                    UserColumn7 = item.UserColumn7,
                    UserColumn8 = item.UserColumn8,
                    UserColumn9 = item.UserColumn9,
                    UserColumn10 = item.UserColumn10,
                    H = item.H,
                    Hh = item.Hh,
                    Hv = item.Hv,
                    Hh1 = item.Hh1,
                    Hh2 = item.Hh2,
                    Hh3 = item.Hh3,
                    Hh4 = item.Hh4,
                    Hv1 = item.Hv1,
                    Hv2 = item.Hv2,
                    Hv3 = item.Hv3,
                    S = item.S,
                    Sh = item.Sh,
                    Sv = item.Sv,
                    Sh1 = item.Sh1,
                    Sh2 = item.Sh2,
                    Sh3 = item.Sh3,
                    Sh4 = item.Sh4,
                    Sv1 = item.Sv1,
                    Sv2 = item.Sv2,
                    Sv3 = item.Sv3,
                    C = item.C,
                    Ch = item.Ch,
                    Cv = item.Cv,
                    Ch1 = item.Ch1,
                    Ch2 = item.Ch2,
                    Ch3 = item.Ch3,
                    Ch4 = item.Ch4,
                    Cv1 = item.Cv1,
                    Cv2 = item.Cv2,
                    Cv3 = item.Cv3,
                    W = item.W,
                    Wh = item.Wh,
                    Wv = item.Wv,
                    Wh1 = item.Wh1,
                    Wh2 = item.Wh2,
                    Wh3 = item.Wh3,
                    Wh4 = item.Wh4,
                    Wv1 = item.Wv1,
                    Wv2 = item.Wv2,
                    Wv3 = item.Wv3,
                    Vt = item.Vt,
                    Dt = item.Dt,
                    Tt = item.Tt,
                    T1 = item.T_1,
                    T2 = item.T_2,
                    T3 = item.T_3,
                    Date = item.Date,
                    Time = item.Time,
                    Image = item.Image,
                    Distance = item.Distance,
                    Astm = item.Astm,
                    AutoExposure = item.AutoExposure,
                    AutoAlignment = item.AutoAlignment,
                    InstrumentSn = item.InstrumentSn
                });

                // Advances the row count used for the next progress value.
                current++;
            }

            // The full table as export records, handed to the CSV or PRJ writer.
            return data;
        }

        /// <summary>
        /// Saves data to a CSV file at the specified path.
        /// </summary>
        /// <param name="path">The file path to save the CSV file.</param>
        /// <returns>0 if successful, 1 if failed.</returns>
        public async Task<int> Save_CSV(string path)
        {
            // Task.Run moves the table walk and file write off the calling thread; the inner
            // task's 0 or 1 becomes this method's result, and an exception in it is rethrown to
            // whoever awaits Save_CSV.
            return await Task.Run(async () =>
            {
                // Status is set before conversion starts, so it reads "Saving..." while the
                // progress bar fills.
                UiControls.Instance.Update_Status_Text("Saving...");
                // Get_Export_Data runs before SaveCsv is called, so the whole table is converted,
                // with progress, before writing starts; any non-zero code from SaveCsv is reported
                // as 1.
                if (await DataImportExport.SaveCsv(path, Get_Export_Data()) != 0)
                {
                    UiControls.Instance.Update_Status_Text("Saving Failed!");
                    // The writer's own code is not passed on, only 1.
                    return 1;
                }

                // Only reached when SaveCsv returned 0.
                UiControls.Instance.Update_Status_Text("Saving Complete!");
                return 0;
            });
        }

        /// <summary>
        /// Saves data to a PRJ file at the specified path.
        /// </summary>
        /// <param name="path">The file path to save the PRJ file.</param>
        /// <returns>0 if successful, 1 if failed.</returns>
        public async Task<int> Save_PRJ(string path)
        {
            // Same flow as Save_CSV but through SavePrj; SaveUserProjectBackup also calls it, with
            // the backup path.
            return await Task.Run(async () =>
            {
                UiControls.Instance.Update_Status_Text("Saving...");
                // Converts the full table first, then hands it to the PRJ writer; a non-zero
                // result means failure.
                if (await DataImportExport.SavePrj(path, Get_Export_Data()) != 0)
                {
                    UiControls.Instance.Update_Status_Text("Saving Failed!");
                    return 1;
                }

                UiControls.Instance.Update_Status_Text("Saving Complete!");
                return 0;
            });
        }

        /// <summary>
        /// Appends one checked row per imported record to PreviousResults and returns 0, or 1 if
        /// anything throws. Rows added before an exception stay in the table.
        /// </summary>
        private int Get_Import_Data(List<DataImportExport.DataExportStructure> data)
        {
            try
            {
                // Null or empty input counts as success with nothing added, so callers still
                // refresh totals and show "Loading Complete!".
                if (data == null || data.Count == 0)
                    return 0;

                // Starts at zero so the first record reports one step.
                var current = 0;
                // Same step arithmetic as export: 5 records give 20, 40, 60, 80 and 100.
                var step = 100.0 / data.Count;

                // Records are added in the order the loader returned them.
                foreach (var item in data)
                {
                    // Progress is updated from this thread, before the row is added on the UI
                    // thread.
                    UiControls.Instance.Update_Progress_Bar(step * (current + 1));
                    // Invoke blocks until the row has been added on the UI thread, so the
                    // collection changes on the dispatcher thread while this loop runs on the
                    // caller's thread, and rows appear in record order. An exception inside the
                    // delegate is rethrown here and ends the import through the catch below.
                    Application.Current.Dispatcher.Invoke(() =>
                        UiControls.Instance.TableParams.PreviousResults.Add(new CheckBoxListViewItem
                        {
                            BatchName = item.BatchName,
                            Comment = item.Comment,
                            UserColumn1 = item.UserColumn1,
                            UserColumn2 = item.UserColumn2,
                            UserColumn3 = item.UserColumn3,
                            UserColumn4 = item.UserColumn4,
                            UserColumn5 = item.UserColumn5,
                            UserColumn6 = item.UserColumn6,
                            UserColumn7 = item.UserColumn7,
                            UserColumn8 = item.UserColumn8,
                            UserColumn9 = item.UserColumn9,
                            UserColumn10 = item.UserColumn10,
                            H = item.H,
                            S = item.S,
                            C = item.C,
                            W = item.W,
                            Vt = item.Vt,
                            Dt = item.Dt,
                            Tt = item.Tt,
                            Hh = item.Hh,
                            Hh1 = item.Hh1,
                            Hh2 = item.Hh2,
                            Hh3 = item.Hh3,
                            Hh4 = item.Hh4,
                            Hv = item.Hv,
                            Hv1 = item.Hv1,
                            Hv2 = item.Hv2,
                            Hv3 = item.Hv3,
                            Sh = item.Sh,
                            Sh1 = item.Sh1,
                            Sh2 = item.Sh2,
                            Sh3 = item.Sh3,
                            Sh4 = item.Sh4,
                            Sv = item.Sv,
                            Sv1 = item.Sv1,
                            Sv2 = item.Sv2,
                            Sv3 = item.Sv3,
                            Ch = item.Ch,
                            Ch1 = item.Ch1,
                            Ch2 = item.Ch2,
                            Ch3 = item.Ch3,
                            Ch4 = item.Ch4,
                            Cv = item.Cv,
                            Cv1 = item.Cv1,
                            Cv2 = item.Cv2,
                            Cv3 = item.Cv3,
                            Wh = item.Wh,
                            Wh1 = item.Wh1,
                            Wh2 = item.Wh2,
                            Wh3 = item.Wh3,
                            Wh4 = item.Wh4,
                            Wv = item.Wv,
                            Wv1 = item.Wv1,
                            Wv2 = item.Wv2,
                            Wv3 = item.Wv3,
                            T_1 = item.T1,
                            T_2 = item.T2,
                            T_3 = item.T3,
                            Date = item.Date,
                            Time = item.Time,
                            Image = item.Image,
                            Distance = item.Distance,
                            Astm = item.Astm,
                            AutoExposure = item.AutoExposure,
                            AutoAlignment = item.AutoAlignment,
                            InstrumentSn = item.InstrumentSn,
                            IsChecked = true
                        })
                    );
                    // Counts records already added, for the next progress value.
                    current++;
                }

                // Success also covers the case where every record was added.
                return 0;
            }
            catch
            {
                // Any failure maps to 1 and the exception itself is not kept.
                return 1;
            }
        }

        /// <summary>
        /// Loads data from a CSV file at the specified path.
        /// </summary>
        /// <param name="path">The file path to load the CSV file from.</param>
        public async Task Load_CSV(string path)
        {
            // Runs the import on the thread pool; the method returns no code, so a failure is
            // visible only through the status text.
            await Task.Run(async () =>
            {
                // Set before reading starts, so it stays visible while the file is parsed.
                UiControls.Instance.Update_Status_Text("Loading...");
                // The number of rows already in the table is passed to LoadCsv with the path. If
                // LoadCsv itself throws, the exception leaves Task.Run to whoever awaits Load_CSV
                // instead of reaching Get_Import_Data's catch.
                if (Get_Import_Data(await DataImportExport.LoadCsv(path, UiControls.Instance.TableParams.PreviousResults.Count)) != 0)
                {
                    // Shown when adding rows failed; rows already added stay.
                    UiControls.Instance.Update_Status_Text("Loading Failed!");
                    // Return skips the graph redraw and the totals.
                    return;
                }

                // The expanded graph window runs on its own dispatcher, so IsLoaded is read
                // through that window's Dispatcher.Invoke; the redraw then runs on the main
                // window's dispatcher and happens only when that window is loaded.
                if (MainWindow.ExpandedGraph.Dispatcher.Invoke(() => MainWindow.ExpandedGraph.IsLoaded))
                    MainWindow.Main.Dispatcher.Invoke(() =>
                        UiControls.Instance.Create_Selected_Results_Graph(MainWindow.ExpandedGraph.Cnv_Expanded_Graph)
                    );

                // Totals are recomputed once all rows are in place; the CSV path redraws the graph
                // before totals, the PRJ path after.
                UiControls.Instance.Get_Totals();
                // Final status, shown after graph and totals have been refreshed.
                UiControls.Instance.Update_Status_Text("Loading Complete!");
            });
        }

        /// <summary>
        /// Loads data from a PRJ file at the specified path.
        /// </summary>
        /// <param name="path">The file path to load the PRJ file from.</param>
        public async Task Load_PRJ(string path)
        {
            // Same sequence as Load_CSV but through LoadPrj; LoadUserProjectBackup reuses it for
            // the startup backup.
            await Task.Run(async () =>
            {
                // Status is shown before the PRJ file is read.
                UiControls.Instance.Update_Status_Text("Loading...");
                // Passes the current row count and path to LoadPrj and adds the returned records;
                // only a non-zero result from Get_Import_Data counts as failure here.
                if (Get_Import_Data(await DataImportExport.LoadPrj(path, UiControls.Instance.TableParams.PreviousResults.Count)) != 0)
                {
                    // Rows added before the failure remain in the table.
                    UiControls.Instance.Update_Status_Text("Loading Failed!");
                    // Return skips totals and graph, so they keep their earlier values.
                    return;
                }

                // Totals are recomputed before the graph redraw, the reverse of the CSV path.
                UiControls.Instance.Get_Totals();

                // Reads the graph window's state on its own dispatcher and redraws on the main
                // dispatcher only when that window is loaded.
                if (MainWindow.ExpandedGraph.Dispatcher.Invoke(() => MainWindow.ExpandedGraph.IsLoaded))
                    MainWindow.Main.Dispatcher.Invoke(() =>
                        UiControls.Instance.Create_Selected_Results_Graph(MainWindow.ExpandedGraph.Cnv_Expanded_Graph)
                    );
                // Last step, after totals and graph.
                UiControls.Instance.Update_Status_Text("Loading Complete!");
            });
        }

        /// <summary>
        /// Stops the application.
        /// </summary>
        public async Task CloseApp(bool saveSettings = true)
        {
            // The communication thread is stopped only when remote mode is on; the flag is cleared
            // either way.
            if (RemoteMode)
                EthernetCommunications.Stop_Communication_Thread();

            // Cleared before saving, and RemoteMode is not among the values copied into the
            // generic settings.
            RemoteMode = false;
            
            // Passing false skips every write, so the settings files and the project backup keep
            // what they last held.
            if (saveSettings)
            {
                // Must finish before the dispatcher shutdowns below, because the table layout and
                // backup steps read the main window's list view.
                await SavePersistentSettings();
            }

            // These UI updates run on the calling thread, which WPF requires to be the main
            // window's dispatcher thread for the visibility changes.
            UiControls.Instance.DateTimeStatus = "Stopping";
            // Swaps the open and closed eye images, the closed one shown as the app stops.
            MainWindow.Main.Eye_Closed.Visibility = Visibility.Visible;
            MainWindow.Main.Eye_Open.Visibility = Visibility.Hidden;

            // InvokeShutdown ends each secondary window's message loop; all three are shut down
            // before the main dispatcher.
            MainWindow.ExpandedImage.Dispatcher.InvokeShutdown();
            MainWindow.ExpandedTable.Dispatcher.InvokeShutdown();
            MainWindow.ExpandedGraph.Dispatcher.InvokeShutdown();

            // Last step: ends the main dispatcher's loop, after which nothing that needs the main
            // window's UI can run.
            MainWindow.Main.Dispatcher.InvokeShutdown();
        }

        /// <summary>
        /// Saved and restored with the generic settings; true applies until a saved value is
        /// loaded.
        /// </summary>
        public bool ImagesEnabled = true;
        /// <summary>
        /// Saved and restored with the generic settings; 3 applies when no settings file exists.
        /// </summary>
        public int ImagesPerSample = 3;

        /// <summary>
        /// Delay in milliseconds applied during a measurement.
        /// </summary>
        public int MeasurementDelay = 2000;
    }
}
