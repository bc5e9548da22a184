/*
 * Draws one list row for a cast member: name, role, and cast, crew and sign-in checkboxes. The
 * checkboxes write straight to the bound CastMember and set DataChanged. OnBindingContextChanged
 * sets Member, and the click and tap handlers rely on it. Taps on the name or role are passed to
 * CastPage.CurrentInstance. UpdateRolesColumn turns ";"-separated roles into one line per role and
 * grows the row to fit.
 */
using System;
using Xamarin.Forms;
using System.Linq;

namespace Theatre
{
	#region The Cell

	public class CastCell : ViewCell
	{
		private StackLayout RowPanel;
		private Label MemberNameLabel, MemberRoleLabel;
		private CheckBox CastCbx, CrewCbx,SignInCbx;
		private CastMember Member;
		private MasterData Md;
		private bool IsReadOnly;

		public CastCell()
		{
			// A capability of "R" for the current menu option disables the checkboxes; name and
			// role taps are still passed on.
			IsReadOnly = (AppData.Instance.PageCapabilities[MenuPage.CurrentMenuOption] == "R");

			MemberNameLabel = new Label() {
				WidthRequest = 200,
				TextColor = Color.Black,
				VerticalOptions = LayoutOptions.StartAndExpand
			};
			var tapGestureRecognizer = new TapGestureRecognizer();
			tapGestureRecognizer.Tapped += OnNameTapped;
			MemberNameLabel.GestureRecognizers.Add(tapGestureRecognizer);

			MemberRoleLabel = new Label() {
				WidthRequest = 160,
				TextColor = Color.Black,
				VerticalOptions = LayoutOptions.StartAndExpand
			};
			tapGestureRecognizer = new TapGestureRecognizer();
			tapGestureRecognizer.Tapped += OnRoleTapped;
			MemberRoleLabel.GestureRecognizers.Add(tapGestureRecognizer);

			var spacer = new Label() {
				WidthRequest=40,
				TextColor=App.MenuBackGround,
				Text=" "
			};

			CastCbx = new CheckBox() {
				Text = " ",
				WidthRequest = 80,
				HorizontalOptions = LayoutOptions.Start
			};
			// Each checkbox calls its handler with the new checked state.
			CastCbx.SetCheckedAction(new FunctionOneBoolParameter(CastWasClicked));

			CrewCbx = new CheckBox() {
				Text = " ",
				WidthRequest = 80,
				HorizontalOptions = LayoutOptions.Start
			};
			CrewCbx.SetCheckedAction(new FunctionOneBoolParameter(CrewWasClicked));

			SignInCbx = new CheckBox()
			{
				Text = " ",
				WidthRequest = 80,
				HorizontalOptions = LayoutOptions.Start
			};
			SignInCbx.SetCheckedAction(new FunctionOneBoolParameter(SignInWasClicked));

			if (IsReadOnly) {
				CastCbx.IsEnabled = false;
				CrewCbx.IsEnabled=false;
				SignInCbx.IsEnabled = false;
			}

			RowPanel = new StackLayout() {
				Padding = 5,
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Children = {
					MemberNameLabel, MemberRoleLabel,spacer,CastCbx,CrewCbx,SignInCbx
				}
			};
			View = RowPanel;
		}

		void CastWasClicked(Boolean isChecked) {
			Console.WriteLine("Cast {0} is : {1}",Member.MemberName,isChecked);
			// The change goes straight to the bound member and is marked in DataChanged.
			Member.IsCastMember = isChecked;
			Member.DataChanged = true;
		}

		void CrewWasClicked(Boolean isChecked) {
			Console.WriteLine("Crew {0} is : {1}", Member.MemberName, isChecked);
			Member.IsCrewMember = isChecked;
			Member.DataChanged = true;
		}

		void SignInWasClicked(Boolean isChecked)
		{
			Console.WriteLine("SignIn {0} is : {1}", Member.MemberName, isChecked);
			Member.IsSignIn = isChecked;
			Member.DataChanged = true;
		}


		void OnNameTapped(object sender, EventArgs args)
		{
			Console.WriteLine("Name Tapped");
			CastPage.CurrentInstance.SelectNameForRole(Member, MemberNameLabel, "S");
		}

		void OnRoleTapped(object sender, EventArgs args)
		{
			Console.WriteLine("Role Tapped");
			// The cell itself is passed along with the role label.
			CastPage.CurrentInstance.SelectRoleForName(Member, MemberRoleLabel, this);
		}

		public void UpdateRolesColumn(string roles,bool fromBindingChange) {
			String origRoles = roles.Trim();

			// A user edit that leaves the role unchanged returns early. Binding always continues,
			// so the label and height are set.
			if ((origRoles == Member.Role) && (!fromBindingChange)) {
				return;

			}
			Member.Role = origRoles;
			Member.DataChanged = true;

			// Base row height is 40 on Android and 35 elsewhere.
			int rowHeight = (Device.OS == TargetPlatform.Android) ? 40 : 35;
			int lineOffset = (Device.OS == TargetPlatform.Android) ? 20 : 16;
			// Each extra role adds 20. For example, "A; B; C" has 3 parts, giving 35 + 40 = 75 off
			// Android, and "; " becomes a line break so each role sits on its own line.
			if (origRoles.Contains(";")) {
				int semis = origRoles.Count(f => f == ';') + 1;
				rowHeight = rowHeight + ((semis - 1) * 20);
				origRoles = origRoles.Replace("; ", "\n");
			}
			MemberRoleLabel.Text = origRoles;
			// An empty role or "???" shows a placeholder; Member.Role keeps the stored value.
			if ((MemberRoleLabel.Text == "") || (MemberRoleLabel.Text == "???")) {
				MemberRoleLabel.Text = " - Unassigned - ";
			}
			Height = rowHeight;
			// The list is asked to remeasure the row only after a user change, not during binding.
			if (!fromBindingChange)
				ForceUpdateSize();
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// Null contexts are skipped; any other non-CastMember context makes the cast throw.
			var castMember = (CastMember)BindingContext;
			if (castMember != null) {
				Member = castMember;
				CastCbx.IsChecked = castMember.IsCastMember;
				CrewCbx.IsChecked = castMember.IsCrewMember;
				SignInCbx.IsChecked = castMember.IsSignIn;
				UpdateRolesColumn(castMember.Role, true);
				MemberNameLabel.Text = castMember.MemberName;
			}
		}

	}
	#endregion
}
