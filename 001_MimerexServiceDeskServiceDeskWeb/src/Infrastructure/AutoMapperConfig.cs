/*
 * Builds one MapperConfiguration at type initialization, registering the mapping profiles
 * AutoMapper finds in this assembly, and exposes it through Configuration.
 */
using AutoMapper;
using AutoMapper.Configuration;
using System.Reflection;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class AutoMapperConfig
    {
        private static readonly MapperConfiguration config = new MapperConfiguration(
            cfg => cfg.AddMaps(Assembly.GetAssembly(typeof(AutoMapperConfig)))
        );

        public static MapperConfiguration Configuration
        {
            get { return config; }
        }
    }
}
