using Xamarin.Forms;

namespace Theatre
{
	public class EnhancedEditor : Editor
	{
		/// <summary>
		/// Two-way binding pushes the editor's cursor offset out to a bound view model; it starts
		/// at 0.
		/// </summary>
		public static readonly BindableProperty CursorPosProperty = BindableProperty.Create<EnhancedEditor, int>(p => p.CursorPos, 0, BindingMode.TwoWay);
		public int WorkAroundCursorPos { get; set; }

		public int CursorPos
		{
			get { return (int)GetValue(CursorPosProperty); }
			set { SetValue(CursorPosProperty, value); }
		}
	}
}
