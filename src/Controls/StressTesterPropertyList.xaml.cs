/*
 * Hosts the stress tester's settings panel, whose model renders the configuration into the control
 * once it loads.
 */
using System.Windows;
using System.Windows.Controls;
using WebSurge.Windows;

namespace WebSurge.Controls;

public partial class StressTesterPropertyList : UserControl
{
    public StressTesterPropertyListModel Model { get; set; }


    public StressTesterPropertyList()
    {
        InitializeComponent();
        Loaded += StressTesterPropertyList_Loaded;
    }

    private void StressTesterPropertyList_Loaded(object sender, RoutedEventArgs e)
    {
        // No guard here, so every Loaded event creates a new model and renders the configuration
        // again.
        Model = new StressTesterPropertyListModel(this);
        DataContext = Model;
        Model.RenderConfigurationIntoPanel();

    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // The users window opens modeless and is owned by the main window, so it stays above it.
        var window = new UsersWindow() ;
        window.Owner = Model.AppModel.Window;
        window.Show();
    }
}
