// Stand-in for Syncfusion.SfDataGrid.XForms: the grid, its columns and grouping as the copy-configuration page declares them; it shows nothing.
using System.Collections.Generic;
using Xamarin.Forms;

namespace Syncfusion.SfDataGrid.XForms
{
    public class SfDataGrid : View
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(SfDataGrid));

        public object ItemsSource
        {
            get => GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public bool AutoGenerateColumns { get; set; } = true;

        public bool ShowColumnWhenGrouped { get; set; } = true;

        public double HeaderRowHeight { get; set; }

        public ColumnSizer ColumnSizer { get; set; }

        public string GroupCaptionTextFormat { get; set; }

        public IList<GridColumn> Columns { get; } = new List<GridColumn>();

        /// <summary>
        /// Entries only sit in this list and no rows are grouped, whereas Syncfusion's grid groups
        /// its rows by each column named here.
        /// </summary>
        public IList<GroupColumnDescription> GroupColumnDescriptions { get; } = new List<GroupColumnDescription>();
    }

    public abstract class GridColumn
    {
        public string MappingName { get; set; }

        public ColumnSizer ColumnSizer { get; set; }

        public TextAlignment TextAlignment { get; set; }

        public Thickness Padding { get; set; }
    }

    public class GridTextColumn : GridColumn
    {
    }

    public class GridSwitchColumn : GridColumn
    {
    }

    public class GroupColumnDescription
    {
        public string ColumnName { get; set; }
    }

    public enum ColumnSizer
    {
        Star,
        Auto
    }
}
