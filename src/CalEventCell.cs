/*
 * Shows one calendar event as a list row with its time span and text, filling both labels each
 * time the row's binding context is set to a CalendarEvent.
 */
using System;
using Xamarin.Forms;

namespace Theatre
{
	class CalEventCell : ViewCell
	{
		StackLayout RowPanel;
		Label TimeLabel;
		Label DescriptionLabel;

		public CalEventCell()
		{
			TimeLabel = new Label
			{
				TextColor = Color.Black,
				FontAttributes = FontAttributes.Bold
			};

			DescriptionLabel = new Label
			{
				TextColor = Color.Black
			};

			RowPanel = new StackLayout
			{
				Padding = 5,
				Orientation = StackOrientation.Horizontal,
				Children = {
					TimeLabel,
					DescriptionLabel
				}
			};

			View = RowPanel;
		}


		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// A context of any other type throws here; a null context leaves the labels unchanged.
			var evt = (CalendarEvent)BindingContext;

			if (evt != null)
			{
				string timeText = "";
				// An empty begin time marks an all-day event; an empty end time shows only the
				// start.
				if (evt.BeginTime == "")
				{
					timeText = "All Day";
				}
				else
				{
					timeText = FormatTime(evt.BeginTime, "h:mmt");
					if (evt.EndTime != "")
                    {
						timeText += " - " + FormatTime(evt.EndTime, "h:mmt");
                    }
				}

				TimeLabel.Text = timeText;
				DescriptionLabel.Text = evt.EvtText;
			}
		}

		/// <summary>
		/// Unparseable input yields an empty string; under an English culture, h:mmt turns 14:30
		/// into 2:30P, then lowercases it to 2:30p.
		/// </summary>
		string FormatTime(string val, string format)
		{
			DateTime dt;
			string time = "";
			if (DateTime.TryParse (val, out dt))
			{
				time = dt.ToString(format);
			}
			return time.ToLower();
		}
	}
}
