/*
 * Shows an enlarged graph: on load, the shared UiControls instance draws the selected results onto
 * this window's canvas.
 */
using System.Windows;

namespace BelviLin.UI.Windows;

public partial class ExpandedGraphWindow
{
    // INITIALIZE CLASS
    public ExpandedGraphWindow()
    {
        InitializeComponent();
    }

    // EVENT HANDLING
    #region "EVENT HANDLING METHODS"
    #region "EXPANDED_GRAPH_SCREEN"
    private void Expanded_Graph_Screen_Loaded(object sender, RoutedEventArgs e)
    {
        // Set the page up.
        UiControls.Instance.Create_Selected_Results_Graph(Cnv_Expanded_Graph);
    }
    #endregion
    #endregion
}
