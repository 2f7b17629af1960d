/*
 * Keeps a custom color theme as name/value rows in CustomThemeProperty, one row per color name.
 * Insert creates the seven rows, Update rewrites their values by name, Get reads every row and
 * Delete removes them all. Update only changes rows that already exist, and Insert adds rows
 * without looking for existing ones. Every method runs on the ambient ConnectionScope connection
 * and transaction.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation
{
    public class CustomThemeRepository : ICustomThemeRepository
    {
        /// <summary>
        /// Deletes every CustomThemeProperty row through Dapper.Contrib. Afterwards Get returns an
        /// empty list and Update finds no rows to change until Insert runs again.
        /// </summary>
        public void Delete()
        {
            using (var ctx = ConnectionScope.Get())
            {
                ctx.Connection.DeleteAll<CustomThemeProperty>(ctx.Transaction);
            }
        }

        public IEnumerable<CustomThemeProperty> Get()
        {
            using (var ctx = ConnectionScope.Get())
            {
                return ctx.Connection.GetAll<CustomThemeProperty>(ctx.Transaction);
            }
        }

        /// <summary>
        /// Sends seven UPDATE statements in one batch, each keyed by a fixed Name. If a name has no
        /// row, its statement affects nothing and no row is created.
        /// </summary>
        public void Update(CustomThemeEditItem model)
        {
            using (var ctx = ConnectionScope.Get())
            {
                ctx.Connection.Execute(@"update CustomThemeProperty set Value=@DarkColor1 where Name='DarkColor1'
                      update CustomThemeProperty set Value=@DarkColor2 where Name='DarkColor2'
                      update CustomThemeProperty set Value=@DarkColor3 where Name='DarkColor3'
                      update CustomThemeProperty set Value=@PrimaryColor where Name='PrimaryColor'
                      update CustomThemeProperty set Value=@LightColor1 where Name='LightColor1'
                      update CustomThemeProperty set Value=@LightColor2 where Name='LightColor2'
                      update CustomThemeProperty set Value=@LightColor3 where Name='LightColor3'
                    ", new { model.DarkColor1, model.DarkColor2, model.DarkColor3, model.PrimaryColor, model.LightColor1, model.LightColor2, model.LightColor3 }, ctx.Transaction);
            }
        }

        public void Insert(CustomThemeEditItem model)
        {
            using (var ctx = ConnectionScope.Get())
            {
                ctx.Connection.Execute(@"insert CustomThemeProperty (Name, Value) values('PrimaryColor', @PrimaryColor)
                       insert CustomThemeProperty (Name, Value) values('DarkColor1', @DarkColor1) 
                       insert CustomThemeProperty (Name, Value) values('DarkColor2', @DarkColor2) 
                       insert CustomThemeProperty (Name, Value) values('DarkColor3', @DarkColor3) 
                       insert CustomThemeProperty (Name, Value) values('LightColor1', @LightColor1) 
                       insert CustomThemeProperty (Name, Value) values('LightColor2', @LightColor2) 
                       insert CustomThemeProperty (Name, Value) values('LightColor3', @LightColor3) 
                    ", new { model.DarkColor1, model.DarkColor2, model.DarkColor3, model.PrimaryColor, model.LightColor1, model.LightColor2, model.LightColor3 }, ctx.Transaction);
            }
        }
    }
}
