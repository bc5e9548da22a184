/*
 * A list item with a title, an optional image source and a selection flag that raises
 * PropertyChanged so bound cells can update.
 */
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;
using Java.Lang;

namespace Theatre
{
	public class SelectableItem : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public SelectableItem ()
		{
			// New items start as selectable.
			CanSelect = true;
		}
        public string Id;
		public string Title { get; set; }
		public string RowImg { get; set; }
		private Image rowImg;
		private bool selected ;

		public int SelPos;
		public bool CanSelect;

		public bool Selected {
			get { return selected; }
			set {
				// The event fires on every set, even when the value does not change.
				selected = value;
				OnPropertyChanged ("Selected");
			}
		}

		/// <summary>
		/// The name defaults to the calling member, but the setter passes it explicitly.
		/// </summary>
		private void OnPropertyChanged ([CallerMemberName]string propertyName = null)
		{
			var changed = PropertyChanged;
			if (changed != null) {
				changed ( this, new PropertyChangedEventArgs (propertyName));
			}
		}
	}
}
