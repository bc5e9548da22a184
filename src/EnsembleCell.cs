/*
 * Defines the row items and list cells for a cast list grouped by number. Each EnsembleCell shows
 * a role's name beside the names of the contacts assigned to it, and EnsembleGroupHeaderCell
 * titles each group. Binding a role item fills the cell and sizes it for the number of actors.
 * Tapping the actor names hands the bound role and the cell to the role page's current instance.
 * Actor ids are matched against the master contact list by their string form, then sorted by last
 * name and then first name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Theatre
{
    public class EnsembleRoleItem
    {
        public string Name;
        public string Type;
        public int GroupNum;
        /// <summary>
        /// Contact ids assigned to the role; an empty list shows as unassigned, and the count sets
        /// the cell height.
        /// </summary>
        public List<int> Actors;

        public EnsembleRoleItem()
        {

        }
    }
    public class CrewTitleItem
    {
        public string Title;
        public int ContactId;

        public CrewTitleItem()
        {

        }
    }
    public class EnsembleCell : ViewCell
    {
        StackLayout RowPanel;
        Label RoleNameLabel;
        Label RoleActorsLabel;
        EnsembleRoleItem Role;
        MasterData Md;

        /// <summary>
        /// True when the cast-and-crew page capability is exactly "R".
        /// </summary>
        bool IsReadOnly;

        public EnsembleCell()
        {
            IsReadOnly = AppData.Instance.PageCapabilities["mnuCastCrew"] == "R";
   
            Md = AppData.Instance.Master;
            RoleNameLabel = new Label()
            {
                WidthRequest = 200,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.StartAndExpand
            };

            RoleActorsLabel = new Label() { TextColor = Color.Black,
                 VerticalOptions = LayoutOptions.StartAndExpand };
            // make the actors tappable
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += OnActorsTapped;
            RoleActorsLabel.GestureRecognizers.Add(tapGestureRecognizer);

            RowPanel = new StackLayout()
            {
                Padding = 5,
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Children = {RoleNameLabel, RoleActorsLabel}
            };
            View = RowPanel;

        }
        void OnActorsTapped(object sender, EventArgs args)
        {
            // Role is whatever item was last bound to this cell, so a tap before any binding
            // passes null.
            EnsembleRolePage.CurrentInstance.SelectActorsForRole(Role, this);
        }
        public void UpdateNamesColumn(EnsembleRoleItem eri, bool fromBindingChange )
        {
            // Height grows by one step for each actor beyond the first: three actors on iOS give
            // 40 + 2 × 20 = 80, and on other platforms 35 + 2 × 16 = 67.
            int baseCellHeight = Device.OS == TargetPlatform.iOS ? 40:35; // default min height
            int cellHeightIncrease = Device.OS == TargetPlatform.iOS ? 20 : 16; // add for multiple names;
            string actorNames = "";
            if (eri.Actors.Count == 0)
            {
                actorNames = "- Unassigned -";
            }
            else
            {
                // Contacts are matched on ContactId as a string, so each integer id is converted
                // first; ids with no matching contact are left out of the text without notice.
                List<string> sIds = new List<string>();
                foreach (int sNum in eri.Actors)
                {
                    sIds.Add(sNum.ToString());

                }
                List<ContactInfo> actorContacts = Md.Contacts.Where(con => sIds.Contains(con.ContactId)).OrderBy(con => con.LastName).ThenBy(con => con.FirstName).ToList();
                foreach (ContactInfo contact in actorContacts)
                {
                    if (actorNames != "")
                        actorNames = actorNames + "\n";
                    actorNames = actorNames + contact.FirstName + " " + contact.LastName;
                }
                // The height uses the count of assigned ids, not of matched contacts, so an
                // unmatched id still adds a line of space.
                if(eri.Actors.Count > 1)
                {
                    baseCellHeight = baseCellHeight + ((eri.Actors.Count -1) * cellHeightIncrease);
                }
            }
            RoleActorsLabel.Text = actorNames;
            Height = baseCellHeight;
            // During a binding change the list is already measuring this cell, so only later calls
            // ask the list to re-measure through ForceUpdateSize.
            if (!fromBindingChange)
            {
                ForceUpdateSize();
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            var roleItem = (EnsembleRoleItem)BindingContext;
            
            // A null context leaves the previous labels and Role untouched.
            if (roleItem != null)
            {
                this.Role = roleItem;
                RoleNameLabel.Text = roleItem.Name;
                UpdateNamesColumn(roleItem, true);
            }

        }

    }
    class EnsembleGroupHeaderCell : ViewCell
    {
        StackLayout RowPanel;
        Label Title;

        public EnsembleGroupHeaderCell()
        {
            
            Height = 45;
            Title = new Label()
            {
                TextColor = App.MenuText,
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            RowPanel = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 45,
                BackgroundColor = App.GroupHeadingBackground,
                Padding=0,
                VerticalOptions=LayoutOptions.Start,
                Orientation = StackOrientation.Horizontal,
                Children = { Title }
            };

            View = RowPanel;

        }
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // The binding context must be a Grouping keyed by int. Keys 1 to 3 get fixed titles,
            // and any other key is shown as, for example, "Unknown Group: 4".
            var gs = (Grouping<int, EnsembleRoleItem>)BindingContext;
            if (gs != null)
            {
                string s;
                switch (gs.Key)
                {
                    case 1:
                        s= "Principals";
                        break;
                    case 2:
                        s= "Ensemble";
                        break;
                    case 3:
                        s= "Groups";
                        break;
                    default:
                        s= "Unknown Group: " + gs.Key.ToString();
                        break;
                }
                Title.Text = s;

            }

        }
    }
}
