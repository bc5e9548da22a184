/*
 * Lets the user assign actors to each script role and writes those assignments back into the
 * production's cast records when the page closes. The constructor builds one item per script role,
 * sorted by type and then name and numbered into groups. It then fills each role's actor ids from
 * the cast members' semicolon-separated Role strings and builds the picker entries from the cast
 * contacts. Tapping a cell opens a picker popup; confirming it updates that role's actors and sets
 * DataHasChanged. When the page disappears after a change, every cast Role string is rebuilt:
 * unmatched crew titles first, then role names, and the cast is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Theatre
{
    public class EnsembleRolePage : RightMenuWithPopupsPage
    {
        AppData Ad = AppData.Instance;

        /// <summary>
        /// Public and static so code outside the page can reach the most recently constructed page;
        /// the constructor assigns it.
        /// </summary>
        public static EnsembleRolePage CurrentInstance;

        ProductionData Pd;
        MasterData Md;
        Script Sd;

        ListView RoleView;

        bool IsReadOnly;

        CastMember SelectedCastMember;

        /// <summary>
        /// One item per script role, sorted by Type then Name. Each item's Actors holds contact ids
        /// in ascending order, which the position-by-position comparison in ProcessActorSelection
        /// depends on.
        /// </summary>
        List<EnsembleRoleItem> Ensemble;

        /// <summary>
        /// Count of distinct role types, as numbered by LoadRoleData; CreateEnsembleList uses it to
        /// choose between a flat and a grouped list.
        /// </summary>
        int NumTypesInEnsemble;

        /// <summary>
        /// One shared picker list for all roles; its Selected flags are reset and set again for
        /// each role that is edited.
        /// </summary>
        List<SelectableItem> ActorSelItems;
        /// <summary>
        /// The cell and role item under edit, set by SelectActorsForRole and read by
        /// ProcessActorSelection once the popup returns.
        /// </summary>
        EnsembleCell CurrentEditedCell;
        EnsembleRoleItem CurrentEditedEnsembleItem;
        List<CrewTitleItem> CrewRoles;
        bool DataHasChanged;


        public EnsembleRolePage()
        {
            CurrentInstance = this;
            Title = "Ensemble / Role Setup";

            Pd = Ad.Performance;
            Sd = Ad.script;
            Md = Ad.Master;

            IsReadOnly = Ad.PageCapabilities["mnuCastCrew"] == "R";

            // The order matters: LoadCastAndRoles looks roles up in Ensemble, and
            // CreateEnsembleList reads NumTypesInEnsemble, so LoadRoleData must run first.
            LoadRoleData();
            LoadCastAndRoles();

            StackLayout header = GetListHeader();
            CreateEnsembleList();

            RelativeLayout rl = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Yellow
            };

            rl.Children.Add(header,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToParent((parent) => { return parent.Width; }),
                Constraint.Constant(30));

            // The list starts at y=30 and is 30 shorter than the parent, so it sits directly under
            // the fixed 30-high header.
            rl.Children.Add(RoleView,
                Constraint.Constant(0),
                Constraint.Constant(30),
                Constraint.RelativeToParent((parent) => { return parent.Width; }),
                Constraint.RelativeToParent((parent) => {
                    return parent.Height - 30;
                }));

            SetupPageTips("H_Ensemble.htm");

            DetailArea = rl;
        }

        void LoadCastAndRoles()
        {
            string[] roleArray;
            EnsembleRoleItem eri = null;
            ContactInfo ci;

            List<ContactInfo> cons = null;
            cons = new List<ContactInfo>();
            foreach (CastMember person in Pd.Cast)
            {
                // Only cast members count here. A member whose contact is missing still gets their
                // roles, but gets no picker entry.
                if (person.IsCastMember)
                {
                    ci = Md.Contacts.Find(x => x.ContactId == person.ContactId.ToString());
                    if (ci != null)
                    {
                        cons.Add(ci);
                    }

                    roleArray = person.Role.Split(';');
                    foreach (string role in roleArray)
                    {
                        // Names match after trimming and ignoring case, so "Guard ; herald" finds
                        // the roles GUARD and Herald; entries that name no script role are
                        // ignored.
                        eri = Ensemble.Find(x => x.Name.ToUpper() == role.Trim().ToUpper());
                        if (eri != null)
                        {
                            eri.Actors.Add(person.ContactId);
                        }
                    }
                }
            }

            foreach (EnsembleRoleItem e in Ensemble)
            {
                e.Actors = e.Actors.OrderBy(actorId => actorId).ToList();
            }

            // Picker entries are ordered by last name, then first name.
            cons = cons.OrderBy(con => con.LastName).ThenBy(con => con.FirstName).ToList();
            Console.WriteLine("Cast Count: {0}", cons.Count);

            BuildActorSelectionList(cons);
        }

        void BuildActorSelectionList(List<ContactInfo> contacts)
        {
            ActorSelItems = new List<SelectableItem>();

            SelectableItem selItem;
            foreach(ContactInfo con in contacts)
            {
                selItem = new SelectableItem();
                selItem.Title = (con.FirstName + " " + con.LastName);
                selItem.Id = con.ContactId;

                ActorSelItems.Add(selItem);
            }
        }

        void LoadRoleData()
        {
            Ensemble = new List<EnsembleRoleItem>();

            EnsembleRoleItem eri;

            foreach (Role r in Sd.roles)
            {
                eri = new EnsembleRoleItem();
                eri.Name = r.name;
                eri.Type = r.CharType;
                eri.Actors = new List<int>();
                Ensemble.Add(eri);
            }

            // Sorting by Type first puts equal types next to each other, so the loop below can
            // number groups. Types A, A, B give GroupNum 1, 1, 2 and NumTypesInEnsemble 2.
            Ensemble = Ensemble.OrderBy(character => character.Type)
                                .ThenBy(character => character.Name).ToList();

            string lastMark = "~";
            int gNum = 0;

            foreach (EnsembleRoleItem era in Ensemble)
            {
                if (lastMark != era.Type)
                {
                    gNum++;
                    lastMark = era.Type;
                }
                era.GroupNum = gNum;
                NumTypesInEnsemble = gNum;
            }
        }

        void CreateEnsembleList()
        {
            RoleView = new ListView
            {
                BackgroundColor = App.ListBackground,
                RowHeight = (Device.OS == TargetPlatform.iOS ? 40 : 50)
            };

            RoleView.HasUnevenRows = true;
            RoleView.ItemSelected += (sender, e) =>
            {
                SelectedCastMember = e.SelectedItem as CastMember;
            };

            RoleView.ItemTemplate = new DataTemplate(typeof(EnsembleCell));

            // A single type shows a flat list. Any other count, including zero roles, uses a
            // grouped list with one header per GroupNum.
            if (NumTypesInEnsemble == 1)
            {
                RoleView.ItemsSource = Ensemble;
            }
            else
            {
                RoleView.IsGroupingEnabled = true;
                RoleView.GroupHeaderTemplate = new DataTemplate(typeof(EnsembleGroupHeaderCell));

                // Groups come out in GroupNum order, with roles sorted by name inside each group.
                List<Grouping<int, EnsembleRoleItem>> seGroups = (from role in
                                                                         Ensemble

                                                                      orderby role.GroupNum, role.Name
                                                                      group role by role.GroupNum into roleGroup

                                                                      select new Grouping<int, EnsembleRoleItem>(roleGroup.Key, roleGroup)).ToList();

                RoleView.ItemsSource = seGroups;
            }  
        }

        private StackLayout GetListHeader()
        {
            Label l1 = new Label
            {
                WidthRequest = 200,
                TextColor = Color.Black,
                Text = "Role Name"
            };

            Label l2 = new Label
            {
                TextColor = Color.Black,
                Text = "Actor (tap to change)"
            };

            StackLayout header = new StackLayout
            {
                Children = { l1, l2 },
                Padding = 5,
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = App.TextBackground,
            };

            return header;
        }


        public override void PopupIsComplete()
        {
            // Only an OK close of the actor picker is processed; cancelling leaves the role's
            // actors as they were.
            if (PopupCloseType == PopupResult.Ok)
            {
                if (PopupId == "SELECT_NAMES")
                {
                    ProcessActorSelection();
                }
            }
        }

        void ProcessActorSelection()
        {
            bool actorsHaveChanged = false;

            List<int> selActList = new List<int>();
            int parsedId;
            foreach (SelectableItem si in ActorSelItems)
            {
                if (si.Selected)
                {
                    // Ids that do not parse as integers are dropped.
                    if (int.TryParse(si.Id, out parsedId))
                        selActList.Add(parsedId);
                }
            }
            foreach (int actId in CurrentEditedEnsembleItem.Actors)
            {
                // Actors with no matching contact cannot appear in the picker, so they are kept.
                if (!ActorSelItems.Exists(x => x.Id == actId.ToString()))
                    selActList.Add(actId);
            }
            // The list is re-sorted ascending so it lines up with the stored Actors for the
            // comparison below.
            selActList = selActList.OrderBy(actId => actId).ToList();
            

            // A different count means a change. Otherwise the ids are compared by position: old
            // [3,7] against new [3,9] differs at index 1.
            if (selActList.Count != CurrentEditedEnsembleItem.Actors.Count)
            {
                actorsHaveChanged = true;
            }
            else
            {
                for (int i = 0; i < selActList.Count; i++)
                {
                    if (selActList[i] != CurrentEditedEnsembleItem.Actors[i])
                    {
                        actorsHaveChanged = true;
                        break; 
                    }
                }
            }

            

            // Only a real change marks the page dirty and redraws the edited cell's names.
            if (actorsHaveChanged)
            {
                DataHasChanged = true;
                CurrentEditedEnsembleItem.Actors = selActList;
                CurrentEditedCell.UpdateNamesColumn(CurrentEditedEnsembleItem, false);
            }
        }

        public void SelectActorsForRole(EnsembleRoleItem eri, EnsembleCell ensCell)
        {
            Console.WriteLine("Actor tapped for [{0}]", eri.Name);
            CurrentEditedCell = ensCell;
            CurrentEditedEnsembleItem = eri;

            // Clearing every flag first keeps the previous role's choices out of this role's
            // picker.
            foreach (SelectableItem si in ActorSelItems)
            {
                si.Selected = false;
            }

            SelectableItem selItem;

            foreach (int id in eri.Actors)
            {
                selItem = ActorSelItems.Find(x => x.Id == id.ToString());
                if (selItem != null)
                {
                    selItem.Selected = true;
                }
            }


            string msg = "Select Names for " + CurrentEditedEnsembleItem.Name;
            // The choice comes back through PopupIsComplete under the same "SELECT_NAMES" id.
            SelectFromList("SELECT_NAMES", msg, ActorSelItems, true, 320, true);
        }

        /// <summary>
        /// For each crew member, keeps the Role entries that do not name a script role, joined with
        /// "; ". "Stage Manager; Guard", where Guard is a script role, gives "Stage Manager".
        /// Members left with no entries get no CrewTitleItem.
        /// </summary>
        void SetupCrewRoles()
        {
            string[] roleStrings;
            string role;
            EnsembleRoleItem eri;
            string roleList;

            CrewRoles = new List<CrewTitleItem>();

            foreach (CastMember person in Pd.Cast)
            {
                if (person.IsCrewMember)
                {
                    roleList = "";
                    roleStrings = person.Role.Split(';');
                    foreach (string val in roleStrings)
                    {
                        role = val.Trim();
                        if (role != "")
                        {
                            eri = Ensemble.Find(x => x.Name.ToUpper() == role.ToUpper());
                            if (eri == null)
                            {
                                if (roleList != "")
                                {
                                    roleList += "; ";
                                }
                                roleList += role;
                            }
                        }
                    }
                    if (roleList != "")
                    {
                        CrewRoles.Add(new CrewTitleItem{ContactId = person.ContactId, Title = roleList});
                    }
                }
            }
            Console.WriteLine("CrewRoles Count {0}", CrewRoles.Count);
            foreach (CrewTitleItem item in CrewRoles)
            {
                Console.WriteLine("CR: [{0}]  [{1}]", item.ContactId, item.Title);
            }    
        }

        /// <summary>
        /// Blanks every cast record's Role and flags it as changed, then puts back the crew titles
        /// kept by SetupCrewRoles.
        /// </summary>
        void InitializeCastCrew()
        {
            CastMember cast;
            foreach (CastMember person in Pd.Cast)
            {
                person.Role = "";
                person.DataChanged = true;
            }

            foreach(CrewTitleItem crew in CrewRoles)
            {
                cast = Pd.Cast.Find(x => x.ContactId == crew.ContactId);
                if (cast != null)
                {
                    cast.Role = crew.Title;
                }
            }
        }

        /// <summary>
        /// Appends each role's name to every assigned actor's Role, following Ensemble order. Crew
        /// title "Stage Manager" plus the roles Guard and Herald gives "Stage Manager; Guard;
        /// Herald".
        /// </summary>
        void CopyEnsembleDataToCastCrew()
        {
            CastMember cast;
            string role;

            foreach (EnsembleRoleItem item in Ensemble)
            {
                Console.WriteLine(item.Name);
                foreach (int conId in item.Actors)
                {
                    // Actor ids with no matching cast record are skipped.
                    cast = Pd.Cast.Find(x => conId == x.ContactId);

                    if (cast != null)
                    {
                        role = cast.Role;
                        if (role != "")
                        {
                            role += "; ";
                        }

                        role += item.Name;
                        cast.Role = role;
                    }
                }
            }
            foreach (CastMember cast2 in Pd.Cast)
            {
                Console.WriteLine(" Cast: {0} - {1}", cast2.ContactId, cast2.Role);
            }
        }

        /// <summary>
        /// SetupCrewRoles must read the old Role strings before InitializeCastCrew blanks them, and
        /// the crew titles must be back before role names are appended.
        /// </summary>
        void CheckToUpdateSDB()
        {
            if (!DataHasChanged) return;

            SetupCrewRoles();
            InitializeCastCrew();
            CopyEnsembleDataToCastCrew();

            Pd.SaveCastToFile();

        }

        protected override void OnDisappearing()
        {
            // Pending assignment changes are written when the user leaves the page.
            CheckToUpdateSDB();

            base.OnDisappearing();
        }
    }
}
