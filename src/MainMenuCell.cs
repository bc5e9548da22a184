/*
 * Defines the row model for the main menu and the cell that renders it. Each MainMenuItem becomes
 * one fixed-height horizontal row holding a single centered label. The label text comes from the
 * item's MenuName, and section headers are marked by centering the row and bolding the text when
 * the binding context changes.
 */
using Xamarin.Forms;


namespace Theatre
{
    public class MainMenuItem
    {
        public bool IsSectionHeader;

        public string MenuName = "";
        public string MenuId = "";

        public MainMenuItem()
        {
        }
    }

    public class MainMenuCell : ViewCell
    {
        Label MenuLabel;

        StackLayout CellLayout;

        public MainMenuCell()
        {
            MenuLabel = new Label { YAlign = TextAlignment.Center, TextColor = App.MenuText };

            // Device levels at or above LargeTablet get 24-point text, and smaller levels get 18.
            MenuLabel.FontSize = AppData.Instance.DeviceLevel < DeviceType.LargeTablet ? 18 : 24;
            MenuLabel.FontFamily = "Bold helvetica";

            MenuLabel.SetBinding(Label.TextProperty, "MenuName");
            MenuLabel.HorizontalTextAlignment = TextAlignment.Center;

            CellLayout = new StackLayout
            {
                BackgroundColor = App.MainMenuBackground,
                Padding = new Thickness(6, 0, 0, 0),
                Orientation=StackOrientation.Horizontal,
                HorizontalOptions=LayoutOptions.FillAndExpand,
                Children = { MenuLabel }
            };            
            View = CellLayout;
            Height = 55;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext != null)
            {
                // The cast requires every bound item to be a MainMenuItem.
                var _item = (MainMenuItem)BindingContext;
                if (_item == null)
                {
                    return;
                }
                MenuLabel.Text = _item.MenuName;
                // Header rows shrink to their content and center, while ordinary rows stretch
                // across the cell width.
                if (_item.IsSectionHeader)
                {
                    CellLayout.HorizontalOptions = LayoutOptions.Center;
                    MenuLabel.FontAttributes = FontAttributes.Bold;

                }
                else
                {
                    CellLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
                }
            }
        }
    }
}
