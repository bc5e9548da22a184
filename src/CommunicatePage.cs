/*
 * Builds a page that lists the production's cast and crew as checkboxes, lets the user select
 * groups of them, and starts an email, a text message or a phone call to them. The constructor
 * must run its steps in order. BuildContactList fills CastMembers and CrewMembers from the
 * production's cast entries, BuildNamesLayout turns those lists into checkboxes and phone icons
 * inside NamesLayout, and BuildFullLayout wraps NamesLayout in a scroll view between the selection
 * buttons and the send buttons. Each checkbox carries a CheckBoxInfo as its binding context, which
 * the selection and send handlers read back to learn the member's group and contact details.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

namespace Theatre
{
    public class CommunicatePage : RightMenuWithPopupsPage
    {
        /// <summary>
        /// Master supplies the contact directory (Md.Contacts) and Performance supplies the current
        /// production's cast entries (Pd.Cast).
        /// </summary>
        AppData Ad = AppData.Instance;
        MasterData Md;
        ProductionData Pd;

        /// <summary>
        /// Both lists are sorted by last name in BuildContactList, and a person flagged as both
        /// cast and crew appears in both lists.
        /// </summary>
        List<ContactInfo> CastMembers;
        List<ContactInfo> CrewMembers;
        /// <summary>
        /// Holds every checkbox made by BuildContactSection in display order, cast section first;
        /// SelectButtonGroup and ContactGroup walk this list rather than the layout's children.
        /// </summary>
        List<CheckBox> CheckBoxes;

        RelativeLayout FullLayout;
        RelativeLayout NamesLayout;
        /// <summary>
        /// Used as the top margin of the selection buttons and as the gap between buttons laid side
        /// by side.
        /// </summary>
        int border = 2;

        public CommunicatePage()
        {
            Title = "Cast + Crew Communicate";

            // These are read before the Build calls below, because BuildContactList uses Pd.Cast
            // and Md.Contacts.
            Md = Ad.Master;
            Pd = Ad.Performance;

            // Created here, before BuildFullLayout adds the buttons and the scroll view to it.
            FullLayout = new RelativeLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };

            // Order matters because each step uses fields set by the one before it; swapping them
            // leaves the lists or NamesLayout null.
            BuildContactList();
            BuildNamesLayout();
            BuildFullLayout();

            // Setup Page Tips
            SetupPageTips("H_Communications.htm");

            DetailArea = FullLayout;
        }

        /// <summary>
        /// Adds a header and one row per member to NamesLayout at the given column and starting y,
        /// and returns the y just below the last row so a following section can continue there. The
        /// x position is (width / 2) * col plus an offset, so col 0 is the left half and col 1 the
        /// right half. For example, starting at y = 2 with three members, the header sits at 2, the
        /// rows at 32, 68 and 104, and 140 is returned.
        /// </summary>
        int BuildContactSection(string title, int col, int y, List<ContactInfo> members)
        {
            int x;

            Label hdr = new Label() { Text = title };
            NamesLayout.Children.Add(hdr, Constraint.RelativeToParent((parent) =>
            {
                return (parent.Width / 2) * col + 4;
            }), Constraint.Constant(y));

            y = y + 30;

            for (x = 0; x < members.Count; x++)
            {
                ContactInfo c = members[x];
                CheckBox cb = new CheckBox() { Text = c.FirstName + " " + c.LastName };
                // The title is stored as the member type, so the All Cast and All Crew buttons
                // only work while the sections are titled exactly "Cast" and "Crew".
                cb.BindingContext = new CheckBoxInfo(title, c);



                CheckBoxes.Add(cb);
                NamesLayout.Children.Add(cb, Constraint.RelativeToParent((parent) =>
                {
                    // The checkbox starts 50 in from the column edge, which leaves room for the
                    // phone icon placed at offset 4 on the same row.
                    return (parent.Width / 2) * col + 50;
                }), Constraint.Constant(y));

                // phone tap recognizer
                if (c.Cell != "" || c.Phone != "")
                {
                    // The phone icon is added only when the cell or landline number is not empty;
                    // otherwise the row has just the checkbox.
                    Image img = new Image
                    {
                        Source = ImageSource.FromResource("comm_phone.png"),
                        HeightRequest = 26
                    };

                    // CallPressed reads the contact back from the image's binding context, so this
                    // must be the ContactInfo itself.
                    img.BindingContext = c;
                    var tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += CallPressed;
                    img.GestureRecognizers.Add(tapGestureRecognizer);

                    NamesLayout.Children.Add(img, Constraint.RelativeToParent((parent) =>
                    {
                        return (parent.Width / 2) * col + 4;
                    }), Constraint.Constant(y));
                }

                // Rows are 36 apart, which is taller than the 26-high icon.
                y = y + 36;
            }

            // An empty label is placed at the final y, below the last row.
            hdr = new Label() { Text = "" };
            NamesLayout.Children.Add(hdr, Constraint.RelativeToParent((parent) =>
            {
                return (parent.Width / 2) * col + 4;
            }), Constraint.Constant(y));

            return y;
        }

        /// <summary>
        /// Recreates CheckBoxes so it holds exactly the boxes made here, then adds the cast section
        /// followed by the crew section.
        /// </summary>
        void BuildNamesLayout()
        {
            int col;
            int y;

            CheckBoxes = new List<CheckBox>();

            NamesLayout = new RelativeLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };

            y = 2;
            col = 0;
            y = BuildContactSection("Cast", col, y, CastMembers);

            // On large tablets the crew section moves to the right-hand column and starts at the
            // top. On other devices it continues in the same column, starting at the y returned
            // for the cast section.
            if (Ad.DeviceLevel == DeviceType.LargeTablet)
            {
                y = 0;
                col = 1;
            }
            y = BuildContactSection("Crew", col, y, CrewMembers);
        }

        /// <summary>
        /// Creates six buttons and lays out FullLayout with four selection buttons across the top,
        /// the scrolling names list in the middle, and the email and text buttons along the bottom.
        /// </summary>
        void BuildFullLayout()
        {
            Button BtnAll = new Button
            {
                Text = "All",
                Command = new Command(() =>
                {
                    // These codes must match the cases in SelectButtonGroup: "A" selects all,
                    // "ACA" cast only, "ACR" crew only, and "N" none.
                    SelectButtonGroup("A");
                })
            };

            Button BtnAllCast = new Button
            {
                Text = "All Cast",
                Command = new Command(() =>
                {
                    SelectButtonGroup("ACA");
                })
            };

            Button BtnNone = new Button
            {
                Text = "None",
                Command = new Command(() =>
                {
                    SelectButtonGroup("N");
                })
            };

            Button BtnAllCrew = new Button
            {
                Text = "All Crew",
                Command = new Command(() =>
                {
                    SelectButtonGroup("ACR");
                })
            };

            Button BtnSendEmail = new Button
            {
                Text = "Send Email",
                Command = new Command(() =>
                {
                    // "E" sends to email addresses; any other code, such as "T", takes the
                    // text-message path in ContactGroup.
                    ContactGroup("E");
                })
            };

            Button BtnSendText = new Button
            {
                Text = "Send Text",
                Command = new Command(() =>
                {
                    ContactGroup("T");
                })
            };

            Utils.FormatButton(BtnAll, App.TextBackground, "");
            Utils.FormatButton(BtnNone, App.TextBackground, "");
            Utils.FormatButton(BtnAllCast, App.TextBackground, "");
            Utils.FormatButton(BtnAllCrew, App.TextBackground, "");
            Utils.FormatButton(BtnSendEmail, App.TextBackground, "");
            Utils.FormatButton(BtnSendText, App.TextBackground, "");

            // Each top-row button is a quarter of the width minus 4 wide and starts at a quarter
            // step plus border. With a width of 400 they are 96 wide at x = 2, 102, 202 and 302.
            FullLayout.Children.Add(BtnAll, Constraint.Constant(border), Constraint.Constant(border),
                 Constraint.RelativeToParent((parent) =>
                 {
                     return parent.Width / 4 - 4;
                 }),
                 Constraint.Constant(30));

            FullLayout.Children.Add(BtnAllCast, Constraint.RelativeToParent((parent) =>
            {
                return parent.Width / 4 + border;
            }),
                Constraint.Constant(border),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width / 4 - 4;
                }),
                Constraint.Constant(30));

            FullLayout.Children.Add(BtnAllCrew, Constraint.RelativeToParent((parent) =>
            {
                return parent.Width / 2 + border;
            }),
                Constraint.Constant(border),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width / 4 - 4;
                }),
                Constraint.Constant(30));

            FullLayout.Children.Add(BtnNone, Constraint.RelativeToParent((parent) =>
            {
                return parent.Width / 4 * 3 + border;
            }),
               Constraint.Constant(border),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width / 4 - 4;
                }),
                Constraint.Constant(30));

            // The bottom buttons sit 34 above the bottom edge, side by side, and each is half the
            // width minus 4 wide.
            FullLayout.Children.Add(BtnSendEmail, Constraint.Constant(border),
                 Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height - 34;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width / 2 - 4;
                }),
                Constraint.Constant(30));

            FullLayout.Children.Add(BtnSendText, Constraint.RelativeToParent((parent) =>
            {
                return parent.Width / 2 + border;
            }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height - 34;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width / 2 - 4;
                }),
                Constraint.Constant(30));

            ScrollView sv = new ScrollView
            {
                Content = NamesLayout
            };


            // The scroll view starts at y = 35, just under the 30-high top buttons, and is 80
            // shorter than the page. With a height of 600 it spans 35 to 555, leaving room below
            // it for the bottom buttons at 566.
            FullLayout.Children.Add(sv,
                 Constraint.Constant(1),
                 Constraint.Constant(35),
                 Constraint.RelativeToParent((parent) =>
                 {
                     return parent.Width - 2;
                 }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height - 80;
                }));
        }

        /// <summary>
        /// For each production cast entry with a positive ContactId, looks up the matching contact
        /// in the master list and adds it to the cast list, the crew list or both, according to its
        /// flags. Entries with no matching contact are skipped.
        /// </summary>
        void BuildContactList()
        {
            CastMember cm;
            ContactInfo ci = null;
            int x;

            CastMembers = new List<ContactInfo>();
            CrewMembers = new List<ContactInfo>();

            for (x = 0; x < Pd.Cast.Count; x++)
            {
                cm = Pd.Cast[x];
                if (cm.ContactId > 0)
                {
                    // Master contact ids are strings, so the numeric id is converted before
                    // comparing. Find returns the first match, or null if there is none.
                    ci = Md.Contacts.Find(a => a.ContactId == cm.ContactId.ToString());
                    if (ci != null)
                    {
                        if (cm.IsCastMember)
                            CastMembers.Add(ci);

                        if (cm.IsCrewMember)
                            CrewMembers.Add(ci);
                    }
                }
            }

            // order the lists
            CastMembers = CastMembers.OrderBy((c) => c.LastName).ToList();
            // OrderBy sorts by last name only and is stable, so people who share a last name keep
            // their order from the production's cast list.
            CrewMembers = CrewMembers.OrderBy((c) => c.LastName).ToList();

            Console.WriteLine("Cast:" + CastMembers.Count + "  Crew:" + CrewMembers.Count);

        }

        /// <summary>
        /// Sets each checkbox according to the code, telling Cast from Crew by the member type in
        /// its CheckBoxInfo. An unknown code leaves every box unchanged. A person in both lists has
        /// one box of each type, so All Cast checks one of them and clears the other.
        /// </summary>
        void SelectButtonGroup(string type)
        {
            CheckBox cb;
            CheckBoxInfo bi;

            Console.WriteLine("Type: " + type);

            for (int x = 0; x < CheckBoxes.Count; x++)
            {
                cb = CheckBoxes[x];
                bi = (CheckBoxInfo)cb.BindingContext;
                switch (type)
                {
                    case "N":
                        cb.IsChecked = false;
                        break;
                    case "A":
                        cb.IsChecked = true;
                        break;
                    case "ACA":
                        cb.IsChecked = (bi.MemberType == "Cast");
                        break;
                    case "ACR":
                        cb.IsChecked = (bi.MemberType == "Crew");
                        break;
                }
            }
        }

        /// <summary>
        /// Gathers the email address ("E") or the cell number (any other code) from every checked
        /// box, skips values that are empty after trimming, and passes the rest to Messaging.
        /// Values are not de-duplicated, so a person checked in both sections is included twice.
        /// When nothing is gathered, an alert is shown and no message is started.
        /// </summary>
        void ContactGroup(string type)
        {
            int x;
            ContactInfo ci;
            CheckBoxInfo bi;
            string contact;
            string contacts = "";

            List<string> contactList = new List<string>();

            Console.WriteLine("Group: " + type);
            for (x = 0; x < CheckBoxes.Count; x++)
            {
                if (CheckBoxes[x].IsChecked)
                {
                    bi = (CheckBoxInfo)CheckBoxes[x].BindingContext;
                    ci = bi.MemberInfo;
                    contact = (type == "E" ? ci.Email : ci.Cell).Trim();
                    if (contact != "")
                    {
                        contactList.Add(contact);
                    }
                }
            }

            if (contactList.Count == 0)
            {
                DisplayAlert("", "No contact information found.", "OK");
                return;
            }

            if (type == "E")
            {
                // The email path receives the addresses as an array.
                Messaging.SendEmail("", contactList.ToArray(), null, null, "", true, "", this);
                return;
            }

            // Text recipients are joined into one string separated by "; ". For example,
            // "555-1000" and "555-2000" become "555-1000; 555-2000".
            for (x = 0; x < contactList.Count; x++)
            {
                if (x > 0) contacts += "; ";
                contacts += contactList[x];
            }
            Messaging.SendSms(contacts, "", this);
        }

        /// <summary>
        /// Handles a tap on a row's phone icon. The sender is that Image, and its binding context
        /// is the ContactInfo set when the row was built. The cell number is preferred, and the
        /// landline is used only when the cell number is empty.
        /// </summary>
        void CallPressed(object sender, EventArgs e)
        {
            Image img = (Image)sender;

            ContactInfo c = (ContactInfo)img.BindingContext;
            string phone = "";
            string contact = c.FirstName + " " + c.LastName;

            phone = (c.Cell == "" ? c.Phone : c.Cell);

            Console.WriteLine("Call pressed: " + contact);

            Messaging.MakePhoneCall(phone, contact, this);
        }


        // Private class to help out with Checkboxes that have names on them
        private class CheckBoxInfo
        {
            public string MemberType;       // this is either Cast or Crew
            public ContactInfo MemberInfo;  // this is the contact info

            // Constructor

            public CheckBoxInfo(string type, ContactInfo memberInfo)
            {
                MemberType = type;
                MemberInfo = memberInfo;
            }
        }


    }
}
