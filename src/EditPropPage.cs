/*
 * Writes popup selections back into entry and label controls handed in by the creating page, and
 * calls the callbacks it was given when the page disappears or scenes change. PopupIsComplete
 * reads PopupId, PopupCloseType and PopupSelText from the base page. Each Ok result updates the
 * matching control. Scene choices are rebuilt from SelItems, which SetSelItems must supply before
 * a scenes popup completes.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Theatre
{
	public class EditPropPage : RightMenuWithPopupsPage
	{
		FunctionNoParameters DisappearingCallback;
		FunctionNoParameters MarkPropDataChanged;

		Entry EditType, EditLocated;
		Label EditScenes;
		List<string> SelectedScenes;

		List<SelectableItem> SelItems;
		public EditPropPage(Layout propView, FunctionNoParameters onDisappearing, FunctionNoParameters markDataChanged, Entry _type, Entry _located,Label _scenes, List<string>_selScenes)
		{
			DisappearingCallback=onDisappearing;
			DetailArea = propView;

			EditType = _type;
			EditLocated = _located;
			EditScenes = _scenes;
			SelectedScenes = _selScenes;
			MarkPropDataChanged = markDataChanged;
		}

		public void SetSelItems(List<SelectableItem> _selItems)
		{
			SelItems = _selItems;
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			Console.WriteLine("EditPropPage disappearing");
			if (DisappearingCallback != null)
			{
				DisappearingCallback();
			}
		}
		public override void PopupIsComplete()
		{
			// A result other than Ok changes nothing and leaves SelItems in place.
			if (PopupCloseType != PopupResult.Ok)
				return;

			switch (PopupId)
			{
			case "SEL_LOCATION_E":
				Console.WriteLine(" Popup  SEL_LOCATION_E");
				EditLocated.Text = PopupSelText;
				break;
			case "SEL_TYPE_E":
				Console.WriteLine(" Popup  SEL_TYPE_E");
				EditType.Text = PopupSelText;
				break;
			case "SEL_SCENES":
				// Selected titles are joined with newlines in list order, and SelectedScenes is
				// refilled in place so the caller's list sees the change; e.g. A selected, B not,
				// C selected gives "A\nC".
				string sceneStr = "";
				SelectedScenes.Clear();
				for(int i=0;i<SelItems.Count;i++)
				{
					if (SelItems [i].Selected) {
						if (sceneStr != "") sceneStr += "\n";
						sceneStr += SelItems [i].Title;
						SelectedScenes.Add (SelItems [i].Title);

						// A selected item with SelPos -1 is kept but ends the scan, so any later
						// selections are ignored.
						if (SelItems [i].SelPos == -1)
							break;
					}
				}
				Console.WriteLine("SelScenes:"+sceneStr);
				EditScenes.Text = sceneStr;
				MarkPropDataChanged();
				break;
			}
			// Reached only after an Ok result, so the next scenes popup needs a fresh SetSelItems
			// call.
			SelItems = null;
		}

	}
}
