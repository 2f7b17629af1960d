using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A ticket template: the section, requester, solver and column values a new ticket starts
    /// with, and optionally a plan (Planning) by which tickets are created from it repeatedly.
    /// </summary>
    [Table("dbo.TicketTemplate")]
    public class TicketTemplate
    {
        [Key]
        public virtual int id { get; set; }
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        public virtual int HdSectionId { get; set; }
        public virtual int? UserId { get; set; }
        public virtual int? SolverId { get; set; }
        public virtual int? SolverGroupId { get; set; }
        public virtual DateTime? RemovedDate { get; set; }
        public virtual int? RemovedByPersonId { get; set; }

        public virtual bool Planning { get; set; }
        public virtual DateTime? StartDate { get; set; }
        public virtual DateTime? EndDate { get; set; }
        public virtual int? EndAfter { get; set; }
        public virtual DateTime? NextDate { get; set; }
        public virtual DateTime? LastTicketCreationDate { get; set; }
        public virtual int TicketCreatedCount { get; set; }

        public virtual bool Daily { get; set; }
        public virtual int? DailyEveryXDays { get; set; }
        public virtual bool DailyEveryWeekday { get; set; }
        public virtual int? DailyAfterClosing { get; set; }

        public virtual bool Weekly { get; set; }
        public virtual int? WeeklyEveryXDays { get; set; }
        public virtual bool WeeklyMonday { get; set; }
        public virtual bool WeeklyTuesday { get; set; }
        public virtual bool WeeklyWednesday { get; set; }
        public virtual bool WeeklyThursday { get; set; }
        public virtual bool WeeklyFriday { get; set; }
        public virtual bool WeeklySaturday { get; set; }
        public virtual bool WeeklySunday { get; set; }
        public virtual int? WeeklyAfterClosing { get; set; }

        public virtual bool Monthly { get; set; }
        public virtual int? MonthlyDayInMonth { get; set; }
        public virtual int? MonthlyDayInMonthEveryXMonths { get; set; }
        public virtual int? MonthlyEveryXDayInWeek { get; set; }
        public virtual int? MonthlyDayInWeek { get; set; }
        public virtual int? MonthlyDayInWeekEveryXMonths { get; set; }
        public virtual int? MonthlyAfterClosing { get; set; }

        public virtual bool Yearly { get; set; }
        public virtual int? YearlyDayInMonth { get; set; }
        public virtual int? YearlyDayInMonthOnMonth { get; set; }
        public virtual int? YearlyEveryXDayInWeek { get; set; }
        public virtual int? YearlyDayInWeek { get; set; }
        public virtual int? YearlyDayInWeekOnMonth { get; set; }
        public virtual int? YearlyAfterClosing { get; set; }
    }
}
