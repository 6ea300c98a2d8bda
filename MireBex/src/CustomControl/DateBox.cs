using System;
using System.Windows.Controls;

namespace MireBex.CustomControl
{
    /// <summary>A date picker whose <see cref="MaxDate"/> is the last date the calendar offers.</summary>
    public class DateBox : DatePicker
    {
        public DateTime? MaxDate
        {
            get { return DisplayDateEnd; }
            set { DisplayDateEnd = value; }
        }
    }
}
