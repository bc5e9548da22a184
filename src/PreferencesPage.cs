/*
 * Defines the row data and the row view for a settings list. PrefItem carries up to three display
 * values and raises PropertyChanged when Val1, Val2 or Val3 changes to a different value; its
 * other fields are plain and raise nothing. PrefItemCell decides how many label columns to build
 * from the static MasterPrefPage.CurrentTabPos when it is constructed, and it copies the item's
 * values into those labels whenever its binding context is set.
 */
using Xamarin.Forms;

using System.ComponentModel;

namespace Theatre
{
    /// <summary>
    ///  Support for the PrefItem ListView - Most is generated, but has background binding changes to work
    /// </summary>
    public class PrefItem : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;

        public string SettingType;
        public string SettingValue;
        public bool NewItem;
        public int Sequence;
        private string _val1;
        private string _val2;
        private string _val3;
 

        public string xVal1;
        public string xVal2;
        public string xVal3;

        /// <summary>
        /// No listener can be attached yet, so the property assignments here raise no handler.
        /// </summary>
        public PrefItem(string settingType, string v1 = "", string v2 = "", string v3 = "",int seq = 0 )
        {
            NewItem = false;
            SettingType = settingType;
            SettingValue = "";
            Val1 = v1;
            Val2 = v2;
            Val3 = v3;
            Sequence = seq;
        }

        public string Val1
        {
            get
            {
                return _val1;
            }

            set
            {
                // Assigning an equal string raises no event; the comparison is ordinal string
                // equality.
                if (_val1 != value)
                {
                    _val1 = value;
                    OnPropertyChanged("Val1");
                }
            }
        }
        public string Val2
        {
            get
            {
                return _val2;
            }

            set
            {
                if (_val2 != value)
                {
                    _val2 = value;
                    OnPropertyChanged("Val2");
                }
            }
        }
        public string Val3
        {
            get
            {
                return _val3;
            }

            set
            {
                if (_val3 != value)
                {
                    _val3 = value;
                    OnPropertyChanged("Val3");
                }
            }
        }


        /// <summary>
        /// The setters pass their names explicitly, so CallerMemberName is not relied on; nothing
        /// is raised when no handler is attached.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    ///  PrefItemCell - a Xamarin view for the PrefItems in the PrefList - assemble the labels and specialized
    ///                 pickers to get custom setting entry
    /// </summary>
    class PrefItemCell : ViewCell
    {

        private StackLayout RowPanel;

        private Label Column1;  //room for up to three columns in the table
        private Label Column2;
        private Label Column3;

        public PrefItemCell()
        {

            RowPanel = new StackLayout
            {
                Padding = 5,
                Orientation = StackOrientation.Horizontal
            };

            Column1 = new Label
            {
                TextColor = Color.Black,
                FontSize = 18,
            };
            RowPanel.Children.Add(Column1);

            // Column count follows the current tab: above 2 adds a second column and fixes the
            // first at 140 wide, and above 5 adds a third and fixes the second at 160. Tab 4
            // therefore gives two columns and tab 6 three.
            if (MasterPrefPage.CurrentTabPos > 2)
            {
                Column1.WidthRequest = 140;
                Column2 = new Label
                {
                    TextColor = Color.Black,
                    FontSize = 18,
                };
                RowPanel.Children.Add(Column2);
            }

            if (MasterPrefPage.CurrentTabPos > 5)
            {
                Column2.WidthRequest = 160;
                Column3 = new Label
                {
                    TextColor = Color.Black,
                    FontSize = 18,
                };
                RowPanel.Children.Add(Column3);
            }

            View = RowPanel;

        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
     
            // Text is copied, not bound, so a cell shows the values present when its context was
            // set; Column2 and Column3 stay null when the tab did not create them.
            var item = (PrefItem)BindingContext;
            if (item != null)
            {
                Column1.Text = item.Val1;
                if (Column2 != null)
                    Column2.Text = item.Val2;
                if (Column3 != null)
                    Column3.Text = item.Val3;
            }
        }

    }

}
