/*
 * Code-behind for a XAML resource dictionary that redraws the selected-results graph when a brush
 * changes and bulk-checks or unchecks the previous-results list. Each graph redraw targets the
 * main window canvas first, then the expanded graph canvas.
 */
using BelviLin.Models;
using BelviLin.UI.Windows;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Syncfusion.Windows.Tools.Controls;
using BelviLin;
using Application = System.Windows.Application;


namespace BelviLin
{
    /// <summary>
    /// Interaction logic for Headers.xaml
    /// </summary>
    public partial class Headers : ResourceDictionary
    {
        private void Redraw_Graphs (object o, SelectedBrushChangedEventArgs selectedBrushChangedEventArgs)
        {
            // Dispatcher.Invoke runs the redraw synchronously on the main window's UI thread
            // before the expanded window is checked.
            MainWindow.Main.Dispatcher.Invoke(() => { UiControls.Instance.Create_Selected_Results_Graph(MainWindow.Main.Cnv_Graph); });
            // The expanded canvas is redrawn only while that window is loaded.
            if (MainWindow.ExpandedGraph.Dispatcher.Invoke(() => MainWindow.ExpandedGraph.IsLoaded))
            {
                UiControls.Instance.Create_Selected_Results_Graph(MainWindow.ExpandedGraph.Cnv_Expanded_Graph);
            }
        }

        private void ChBx_Check_all_Checked(object sender, RoutedEventArgs e) 
        {
            // OfType skips items that are not CheckBoxListViewItem, and ToList is what makes
            // List.ForEach available.
            MainWindow.Main.LstVw_Previouse_Results.Items.OfType<CheckBoxListViewItem>()
                .ToList().ForEach(item => item.IsChecked = true);
        }
        private void ChBx_Check_all_Unchecked(object sender, RoutedEventArgs e) 
        {
            MainWindow.Main.LstVw_Previouse_Results.Items.OfType<CheckBoxListViewItem>()
                .ToList().ForEach(item => item.IsChecked = false);
        }
    }
}
