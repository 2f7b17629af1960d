/*
 * Backs the form for creating and editing a periodic alert. LoadDefaults fills a new form either
 * with period id 1 and the current UTC time or with the fields of one of three example alerts
 * chosen by class name. GetById loads an alert and its period name through Dapper and wraps
 * StartDate for the form. CreateOrUpdate writes the form back in one transaction: it updates the
 * stored row when id is non-zero, or inserts a new enabled alert and copies its generated id back.
 * Both database methods take their connection from ConnectionScope.Get().
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    using System;
    using System.ComponentModel.DataAnnotations;

    using Dapper;
    using Dapper.Contrib.Extensions;

    using Mimerex.API.Common;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.PeriodicAlerts.Examples;

    public class PeriodicAlertEditModel : PeriodicAlert
    {
        /// <summary>
        /// The override only adds the Required validation attribute; the value is still stored in
        /// the base property.
        /// </summary>
        [Required]
        public override string Name
        {
            get => base.Name;
            set => base.Name = value;
        }

        [Required]
        public override string SqlQuery
        {
            get => base.SqlQuery;
            set => base.SqlQuery = value;
        }

        [Required]
        public CustomDateTimeModel CustomStartDate { get; set; }

        /// <summary>
        /// Read from DbProperty.AnalysisEnabled on every access rather than stored per alert;
        /// GetById relies on it to clear RunOverAnalyticalDatabase.
        /// </summary>
        public bool AnaliticalDatabaseEnabled => DbProperty.AnalysisEnabled;

        public PeriodicAlertEditModel()
        {}

        public void LoadDefaults(string example)
        {
            // A null example gives a blank form with PeriodicAlertPeriodId 1 and a start of now in
            // UTC; Name, Description and SqlQuery keep whatever they already hold.
            if(example == null)
            {
                PeriodicAlertPeriodId = 1;
                CustomStartDate = new CustomDateTimeModel(DateTime.UtcNow);
                return;
            }

            PeriodicAlert periodicAlert;

            // The example is matched against class names through nameof, so
            // "LicenseValidityExample" selects that class; any other string, including an empty
            // one, throws ArgumentException.
            switch(example)
            {
                case nameof(DeviceWarantyExample):
                    periodicAlert = new DeviceWarantyExample();
                    break;
                case nameof(LicenseValidityExample):
                    periodicAlert = new LicenseValidityExample();
                    break;
                case nameof(ConfigurationAndOperationIssuesExample):
                    periodicAlert = new ConfigurationAndOperationIssuesExample();
                    break;
                default:
                    throw new ArgumentException("Invalid example alert name: " + example + ".");    
            }
            // Only name, description, query and period are copied from the example;
            // CustomStartDate is not set on this path, unlike the null case.
            Name = periodicAlert.Name;
            Description = periodicAlert.Description;
            SqlQuery = periodicAlert.SqlQuery;
            PeriodicAlertPeriodId = periodicAlert.PeriodicAlertPeriodId;
        }

        public static PeriodicAlertEditModel GetById(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                // QueryFirstOrDefault yields null when no row matches, and the inner join means an
                // alert without a matching PeriodicAlertPeriod row also comes back as null.
                var res = scope.Connection.QueryFirstOrDefault<PeriodicAlertEditModel>(@"
                        select PA.*, PAP.Name as PeriodName from PeriodicAlert PA
                        join PeriodicAlertPeriod PAP on PA.PeriodicAlertPeriodId = PAP.id
                        where PA.id = @id", new { id }, scope.Transaction);

                if (res == null)
                    return null;

                // CreateOrUpdate reads the start date back from CustomStartDate, so the loaded
                // StartDate must be wrapped here for a save to keep it.
                res.CustomStartDate = new CustomDateTimeModel(res.StartDate);

                // Only the returned model is changed; the stored flag stays as it is until the
                // form is saved through CreateOrUpdate.
                if (!res.AnaliticalDatabaseEnabled)
                {
                    res.RunOverAnalyticalDatabase = false;
                }

                return res;
            }
        }

        public void CreateOrUpdate()
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();

                // An id of 0 marks a new alert; a non-zero id with no stored alert writes nothing,
                // and the empty transaction is still committed.
                if (id != 0)
                {
                    // The stored row is reloaded and only the editable fields are overwritten, so
                    // columns not assigned below, such as IsEnabled, keep their stored values.
                    var alert = PeriodicAlert.GetById(id);
                    if (alert != null)
                    {
                        alert.Name = Name;
                        alert.Description = Description;
                        alert.SqlQuery = SqlQuery;
                        alert.RunOverAnalyticalDatabase = RunOverAnalyticalDatabase;
                        alert.AttachCSV = AttachCSV;
                        alert.StartDate = CustomStartDate.Value.Value;
                        alert.PeriodicAlertPeriodId = PeriodicAlertPeriodId;
                        alert.LastModified = DateTime.UtcNow;
                        scope.Connection.Update(alert, scope.Transaction);
                    }
                }
                else
                {
                    // New alerts always start enabled.
                    var alert = new PeriodicAlert
                    {
                        Name = Name,
                        Description = Description,
                        SqlQuery = SqlQuery,
                        RunOverAnalyticalDatabase = RunOverAnalyticalDatabase,
                        AttachCSV = AttachCSV,
                        StartDate = CustomStartDate.Value.Value,
                        IsEnabled = true,
                        PeriodicAlertPeriodId = PeriodicAlertPeriodId,
                        LastModified = DateTime.UtcNow
                    };

                    scope.Connection.Insert(alert, scope.Transaction);
                    // Dapper.Contrib's Insert fills the key on alert, and copying it here leaves
                    // the caller holding the new row's id.
                    this.id = alert.id;
                }

                scope.CommitTransaction();
            }
        }
    }
}
