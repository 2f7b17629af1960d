using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Mimerex.API.Common.Model.Database;
using AutoMapper.Internal;
using Castle.Core.Internal;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation
{
}
