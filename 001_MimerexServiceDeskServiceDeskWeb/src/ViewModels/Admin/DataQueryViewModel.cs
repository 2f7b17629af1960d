/*
 * View models for the admin data-query pages: the list grid, the edit form, the details view,
 * query execution, permissions and the result display. The edit, detail and query models convert
 * to and from DataQuery through private AutoMapper profiles, and use DataQueryService to load
 * records. LoadDefaults can fill the edit form from one of four named example queries. The detail
 * and result models derive from DataQuery and add grids or flags on top of its fields.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries.Examples;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.GroupMembers;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin
{
    public class DataQueriesViewModel
    {
        public DataQueriesGrid Grid { get; set; }

        public DataQueriesViewModel()
        {
            Grid = new DataQueriesGrid();
        }
    }

    public class EditDataQueryViewModel
    {
        public int? Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public bool Hidden { get; set; }
        
        public bool IsPopup { get; set; }

        public string SqlQuery { get; set; }

        /// <summary>
        /// Each instance creates its own service and mapper.
        /// </summary>
        private IDataQueryService dataQueryService = new DataQueryService();
        private IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();


        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<EditDataQueryViewModel, DataQuery>()
                    .ReverseMap();
            }
        }

        /// <summary>
        /// Returns a new instance mapped from the stored record. The instance it is called on stays
        /// unchanged.
        /// </summary>
        public EditDataQueryViewModel GetById(int id)
        {
            DataQuery data = dataQueryService.GetById(id);
            return mapper.Map<EditDataQueryViewModel>(data);
        }

        public DataQuery ToDbModel()
        {
            return mapper.Map<DataQuery>(this);
        }

        /// <summary>
        /// A null or empty example name leaves the fields untouched. Any name other than the four
        /// listed throws an ArgumentException.
        /// </summary>
        public void LoadDefaults(string example)
        {
            if(string.IsNullOrEmpty(example))
            {
                return;
            }

            // The examples derive from the Models.Database DataQuery type, not the API DataQuery
            // type used by the mappers.
            Models.Database.DataQuery dbInstance;
            switch(example)
            {
                case "SigninLogExample":
                    dbInstance = new SigninLogExample();
                    break;

                case "SecurityChangeLogExample":
                    dbInstance = new SecurityChangeLogExample();
                    break;

                case "DiagnosticsLogExample":
                    dbInstance = new DiagnosticsLogExample();
                    break;

                case "ApplicationPerformanceExample":
                    dbInstance = new ApplicationPerformanceExample();
                    break;

                default:
                    throw new ArgumentException($"Invalid example data query name: {example}.");
            }

            // Only these four fields are copied from the example. Id and IsPopup keep their
            // current values.
            this.Name = dbInstance.Name;
            this.Description = dbInstance.Description;
            this.SqlQuery = dbInstance.SqlQuery;
            this.Hidden = dbInstance.Hidden;
        }
    }

    public class DataQueryDetailViewModel : DataQuery
    {
        public bool Exists { get; set; } = true;

        public bool ShowEditQuery { get; set; }

        public List<Members> Permissions { get; set; } = new List<Members>();

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<DataQueryDetailViewModel, DataQuery>()
                    .ReverseMap();
            }
        }

        /// <summary>
        /// When the record is missing, this returns a placeholder whose Name is the localized "does
        /// not exist" text and whose Exists is false. Permissions stays an empty list.
        /// </summary>
        public static DataQueryDetailViewModel LoadModel(int id)
        {
            var dataQueryService = new DataQueryService();
            IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();
            var data = dataQueryService.GetById(id);
            if (data == null)
            {
                return new DataQueryDetailViewModel()
                {
                    Name = Localization.RecordDoesNotExist,
                    Exists = false
                };
            }
            var detail = mapper.Map<DataQueryDetailViewModel>(data);
            // The edit link appears only for admins, and only while SaaS_HideSettings is off.
            detail.ShowEditQuery = PersonPrincipal.CurrentPerson.IsAdmin() && !DbProperty.SaaS_HideSettings;
            detail.Permissions = dataQueryService.GetPermissions(id).ToList();

            return detail;
        }

    }

    public class DataQueryQueryViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public string SqlQuery { get; set; }
        
        public bool IsPopup { get; set; }

        public DataQueryExecuteGrid Grid { get; set; }

        private IDataQueryService dataQueryService = new DataQueryService();
        private IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<DataQueryQueryViewModel, DataQuery>()
                    .ReverseMap();
            }
        }


        /// <summary>
        /// Returns null when no record maps. The execution grid is built only when a non-empty
        /// query string is given.
        /// </summary>
        public DataQueryQueryViewModel LoadModel(int id, string query)
        {
            DataQuery data = dataQueryService.GetById(id);
            var vm = mapper.Map<DataQueryQueryViewModel>(data);

            if (vm == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(query))
            {
                vm.Grid = new DataQueryExecuteGrid(query);
            }
            
            return vm;
        }

        public IEnumerable<ColumnTypes> Execute()
        {
            // Passes this instance's Id and SqlQuery to the service and returns the column types
            // it reports.
            return dataQueryService.UpdateQuery(Id, SqlQuery);
        }
    }

    public class DataQueryPermissionsViewModel
    {
        public int Id { get; set; }

        public string Name { get; set; }
        
        public bool IsPopup { get; set; }

        public DataQueryPermissionsGrid Grid { get; set; }

        private IDataQueryService dataQueryService = new DataQueryService();

        public DataQueryPermissionsViewModel(int id)
        {
            this.Id = id;
            // The record is loaded only to supply the Name. The grid is keyed by the id alone.
            var dataQuery = dataQueryService.GetById(id);

            Grid = new DataQueryPermissionsGrid(id);
            Name = dataQuery.Name;
        }
    }

    public class DataQueryResultViewModel : DataQuery
    {
        public DataQueryResultGrid Grid { get; set; }

        /// <summary>
        /// Copies only Name and id from the query. customId defaults to 0 and is passed to the
        /// result grid together with the id.
        /// </summary>
        public DataQueryResultViewModel(DataQuery query, int customId = 0)
        {
            Name = query.Name;
            id = query.id;
            Grid = new DataQueryResultGrid(id, customId);
        }
    }
}
