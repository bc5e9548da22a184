/*
 * View with no layout of its own that exposes DateSelected; NotifyDateSelected raises it, and does
 * nothing when no handler is attached.
 */
using System;

using Xamarin.Forms;


namespace Theatre
{
    public class CalendarView : View
    {
        public CalendarView()
        {
        }

        public event EventHandler<DateTime> DateSelected;
        public void NotifyDateSelected(DateTime dateSelected)
        {
            if (DateSelected != null)
            {
                DateSelected(this, dateSelected);
            }
        }
    }
}
