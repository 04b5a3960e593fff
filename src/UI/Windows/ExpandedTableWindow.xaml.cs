/*
 * Shows a second, larger view of the shared results table and keeps it in step with the main
 * window's table. Both windows bind to the same UiControls.Instance.TableParams, so removing rows
 * here also changes what the main table is given. On load, the columns are reordered to match the
 * main table, and only then is the header-move handler attached. After that, each column drag here
 * is copied to this window's totals row and to both lists in the main window. Row selection is
 * copied to the main table as it changes.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelviLin.Business;
using BelviLin.Services.Implementations;

namespace BelviLin.UI.Windows
{
    public partial class ExpandedTableWindow : Window
    {
        public ExpandedTableWindow()
        {
            InitializeComponent();
            DataContext = UiControls.Instance.TableParams;
        }

        /// <summary>
        /// Each name in ColumnPositions is resolved as a Style resource in both windows. A column
        /// is identified by the column whose HeaderContainerStyle is that Style. Moves are applied
        /// one at a time, so each lookup sees the order left by the earlier moves.
        /// </summary>
        private void Expanded_Table_Screen_Loaded(object sender, RoutedEventArgs e)
        {
            var columnPositions = UiControls.Instance.TableParams.ColumnPositions;
            GridViewColumnCollection expandedColumns = ((GridView)MainWindow.ExpandedTable.LstVw_Previouse_Results.View).Columns;
            GridViewColumnCollection mainColumns = ((GridView)MainWindow.Main.LstVw_Previouse_Results.View).Columns;

            if (columnPositions != null)
            {
                foreach (var column in columnPositions)
                {
                    int expandedIndex = expandedColumns.IndexOf(expandedColumns.FirstOrDefault(x =>
                        x.HeaderContainerStyle == MainWindow.ExpandedTable.FindResource(column.Name) as Style));
                    int mainIndex = mainColumns.IndexOf(mainColumns.FirstOrDefault(x =>
                        x.HeaderContainerStyle == MainWindow.Main.FindResource(column.Name) as Style));

                    // The totals list is moved by the same indices so its columns stay under the
                    // matching result columns.
                    if (expandedIndex != mainIndex)
                    {
                        ((GridView)MainWindow.ExpandedTable.LstVw_Previouse_Results.View).Columns.Move(expandedIndex, mainIndex);
                        ((GridView)MainWindow.ExpandedTable.LstVw_Previouse_Results_Totals.View).Columns.Move(expandedIndex, mainIndex);
                    }
                }
            }

            ((GridView)LstVw_Previouse_Results.View).Columns.CollectionChanged += Header_CollectionChanged;
            LstVw_Previouse_Results.SelectedIndex = MainWindow.Main.LstVw_Previouse_Results.SelectedIndex;
        }

        /// <summary>
        /// The shared lock flag is raised while the move is copied to the other lists. This stops a
        /// move raised during the copy from being handled again.
        /// </summary>
        private void Header_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != NotifyCollectionChangedAction.Move || UiControls.Instance.TableHeaderOrderLocked)
            {
                return;
            }

            UiControls.Instance.TableHeaderOrderLocked = true;

            GridViewColumnCollection columns = ((GridView)LstVw_Previouse_Results.View).Columns;
            // Moves into or out of index 0 are reversed. The handler is detached first so the
            // reversing move is not processed as a new drag.
            if (e.NewStartingIndex == 0 || e.OldStartingIndex == 0)
            {
                // The first column stays in place: undo the move.
                columns.CollectionChanged -= Header_CollectionChanged;
                columns.Move(e.NewStartingIndex, e.OldStartingIndex);
                columns.CollectionChanged += Header_CollectionChanged;
            }
            else
            {
                ((GridView)LstVw_Previouse_Results_Totals.View).Columns.Move(e.OldStartingIndex, e.NewStartingIndex);
                ((GridView)MainWindow.Main.LstVw_Previouse_Results.View).Columns.Move(e.OldStartingIndex, e.NewStartingIndex);
                ((GridView)MainWindow.Main.LstVw_Previouse_Results_Totals.View).Columns.Move(e.OldStartingIndex, e.NewStartingIndex);
            }

            // For example, dragging a column from index 3 to index 1 here moves index 3 to index 1
            // in all three other lists.
            UiControls.Instance.TableHeaderOrderLocked = false;
        }

        private void LstVw_Previous_Results_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                // The loop runs once per item that was selected at the start. Each pass removes
                // the item at the current SelectedIndex, which then points at the next selected
                // row, until the count is used up or nothing is selected.
                for (int remaining = LstVw_Previouse_Results.SelectedItems.Count; remaining > 0; remaining--)
                {
                    if (LstVw_Previouse_Results.SelectedIndex != -1)
                    {
                        UiControls.Instance.TableParams.PreviousResults.Remove(
                            UiControls.Instance.TableParams.PreviousResults[LstVw_Previouse_Results.SelectedIndex]);
                    }
                }
                // Totals are recomputed once, after all removals.
                UiControls.Instance.Get_Totals();
            }

            // Only the left Ctrl key is checked here.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && e.Key == Key.C)
            {
                IList selectedItems = (sender as ListView)?.SelectedItems;
                if (selectedItems != null)
                {
                    DataImportExport.CopyToClipboard(AppService.Instance.Convert_To_Data_Structure(selectedItems));
                }
            }
        }

        /// <summary>
        /// Makes the main window's Rct_Table_Vert_Plus visible again once this window closes.
        /// </summary>
        private void Expanded_Table_Screen_Closed(object sender, EventArgs e)
        {
            MainWindow.Main.Rct_Table_Vert_Plus.Visibility = Visibility.Visible;
        }

        private void LstVw_Previous_Results_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MainWindow.Main.LstVw_Previouse_Results.SelectedIndex = LstVw_Previouse_Results.SelectedIndex;
        }

        private void Header_Click(object sender, RoutedEventArgs e)
        {
            UiControls.Instance.Header_Click(sender, e);
        }

        private void ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Applies the horizontal offset from the event to the scroll viewer of the results
            // list. This keeps that list aligned with whichever scroll source raised the event.
            ScrollViewer scrollViewer = UiControls.Instance.GetScrollViewer(LstVw_Previouse_Results) as ScrollViewer;
            if (scrollViewer != null)
            {
                scrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
            }
        }

        private void Expanded_Table_Screen_Deactivated(object sender, EventArgs e)
        {
            // Focus goes back to the results list of the window held in MainWindow.ExpandedTable.
            MainWindow.ExpandedTable.LstVw_Previouse_Results.Focus();
        }
    }
}
