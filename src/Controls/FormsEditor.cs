using System.Windows.Controls;
using System.Windows.Data;

namespace WebSurge.Controls
{
    /// <summary>
    /// Edits the form variables of a url-encoded or multipart request body as a grid of keys and values
    /// </summary>
    public class FormsEditor : UserControl
    {
        private FormsEditorModel _model;

        /// <summary>
        /// Created on first use, after the request editor's model exists
        /// </summary>
        public FormsEditorModel Model
        {
            get
            {
                if (_model == null)
                {
                    _model = new FormsEditorModel(this);
                    GridFormVariables.DataContext = _model;
                }
                return _model;
            }
        }

        public DataGrid GridFormVariables { get; } = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = true,
            CanUserDeleteRows = true,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };

        public FormsEditor()
        {
            GridFormVariables.Columns.Add(new DataGridTextColumn { Header = "Key", Binding = new Binding("Key"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            GridFormVariables.Columns.Add(new DataGridTextColumn { Header = "Value", Binding = new Binding("Value"), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
            GridFormVariables.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(FormsEditorModel.FormVariables)));
            Content = GridFormVariables;

            // the control keeps the request editor's DataContext; only its grid binds to its model
            Loaded += (s, e) => _ = Model;
            // edits are written back into the request body when a row is committed
            GridFormVariables.RowEditEnding += (s, e) =>
                Dispatcher.InvokeAsync(() => Model.ToRequestContent(), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
