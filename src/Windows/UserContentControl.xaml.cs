using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WebSurge.Core;

namespace WebSurge.Windows
{
    public partial class UserContentControl : UserControl
    {
        public UserContentModel Model { get; set; }
      
        public UserContentControl()
        {
            InitializeComponent();
            Loaded += UserContent_Loaded;
        }

        /// <summary>
        /// The model is built on Loaded rather than in the constructor because the owning
        /// UsersWindow can only be found once the control is in the visual tree. The window
        /// selects its first user in its own Loaded event, which WPF raises before this one, so
        /// UpdateModel builds it then.
        /// </summary>
        private void UserContent_Loaded(object sender, RoutedEventArgs e)
        {
            Model ??= new UserContentModel
            {
                Window = WindowUtilities.FindAncestor<Window>(this) as UsersWindow,
            };
            DataContext = Model;
        }

        public void UpdateModel(UserEntry user)
        {
            if (Model == null)
                UserContent_Loaded(this, null);
            Model.User = user;

            DataContext = Model;

            // Selection is deferred to idle priority so the list has generated its items from the
            // new user before index 0 is chosen.
            if (UrlList.SelectedIndex == -1)
                Dispatcher.Invoke<int>(() => UrlList.SelectedIndex = 0, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Force an update between the model and the objects.
        /// </summary>
        public void RebindModel()
        {
            DataContext = null;
            DataContext = Model;
        }

        private void UrlList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var formEntry = UrlList.SelectedItem as HttpFormEntry;
            if (formEntry == null)
                return;

            Model.SelectedHttpFormEntry = formEntry;
        }

        private void UrlDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var formEntry = UrlList.SelectedItem as HttpFormEntry;
            if (formEntry == null)
                return;

            Model.User.HttpForms.Remove(formEntry);
            // the removed form is no longer the one that new form variables go to
            Model.SelectedHttpFormEntry = null;
            RebindModel();
        }

        #region Url Variables

        /// <summary>
        /// Add a new Url variable to the list
        /// </summary>
        private void ButtonAddNewUrl_Click(object sender, RoutedEventArgs e)
        {
            if (Model.User == null)
            {
                Model.Window?.StatusBar?.ShowStatusError("No user selected yet. Create a new user or select one from the list.");
                return;
            }

            var urlEntry = new HttpFormEntry();
            Model.User.HttpForms.Add(urlEntry);

            RebindModel();

            // Runs at idle priority so the rebound list contains the new entry before it is
            // selected and the Url box focused.
            Dispatcher.Invoke(() =>
            {
                UrlList.SelectedItem = urlEntry;
                TextHttpFormEntryUrl.Focus();
            }, DispatcherPriority.ApplicationIdle);
        }

        #endregion

        private void ButtonAddFormVariable_Click(object sender, RoutedEventArgs e)
        {
            if (Model.User == null)
            {
                Model.Window?.StatusBar?.ShowStatusError("No user selected yet. Create a new user or select one from the list.");
                return;
            }

            if (Model.SelectedHttpFormEntry == null)
            {
                Model.Window?.StatusBar?.ShowStatusError("No Http Form has been created yet. Please create a new form first.");
                return;
            }

            var formVariable = new HttpFormVariable();
            Model.SelectedHttpFormEntry.FormVariables.Add(formVariable);

            RebindModel();

            Dispatcher.Invoke(() => FormVariableList.SelectedItem = formVariable, DispatcherPriority.ApplicationIdle);
        }

        private void ButtonFormVarDelete_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
                return;

            var variable = button.DataContext as HttpFormVariable;
            if (variable == null)
                return;

            // The index is read before removal so the selection can be restored against the
            // shortened list.
            var index = FormVariableList.SelectedIndex;
            
            Model.SelectedHttpFormEntry.FormVariables.Remove(variable);

            RebindModel();

            // the item now at the index is selected, or the last one when the index is past the end
            if (index >= Model.SelectedHttpFormEntry.FormVariables.Count)
                index = Model.SelectedHttpFormEntry.FormVariables.Count - 1;
            FormVariableList.SelectedIndex = index;
        }
    }
}
