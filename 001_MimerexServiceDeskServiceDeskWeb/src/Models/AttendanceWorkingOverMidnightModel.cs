/*
 * Backs the form for ending attendance that was started earlier, possibly on a previous day. The
 * constructor reads the person's attendance start through tPerson. StopWork then ends attendance
 * either at the chosen EndWork time or, when bStopWorkAtDate is false, with a null time passed to
 * AttendanceTurnOff.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AttendanceWorkingOverMidnightModel
    {
        public CustomDateTimeModel StartWork { get; set; }
        public CustomDateTimeModel EndWork { get; set; }

        public string TimeString {
            get
            {
                // Date and time parts joined with a space for display.
                return (StartWork.Date + " " + StartWork.Time);
            }
            set 
            {
                StartWork.Value.Value.ToString("G");
            }
        }

        public bool bStopWorkAtDate { get; set; }
        public bool bStopWorkNow { get; set; }
       

        public AttendanceWorkingOverMidnightModel() { }

        public AttendanceWorkingOverMidnightModel(int personId)
        {
            tPerson person = new tPerson();
            this.StartWork = new CustomDateTimeModel();
            this.EndWork = new CustomDateTimeModel();
            // Stopping at a chosen date is the default choice.
            this.bStopWorkAtDate = true;
            this.bStopWorkNow = false;
            this.StartWork.Value = person.AttendanceStarted(personId);
        }

        public void StopWork()
        {
            // The end value is marked Unspecified before being passed on; the attendance turned
            // off is the signed-in person's, not that of the personId given to the constructor.
            if (this.bStopWorkAtDate)
            {
                DateTime dt = (DateTime)EndWork.Value;
                DateTime dt2 = DateTime.SpecifyKind((DateTime)dt, DateTimeKind.Unspecified);
                tPerson.AttendanceTurnOff(PersonPrincipal.Current.LocalIdentity.Details.iPersonId, dt2);
            }
            else
            {
                tPerson.AttendanceTurnOff(PersonPrincipal.Current.LocalIdentity.Details.iPersonId, null);
            }
        }
    }
}
