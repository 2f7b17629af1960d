/*
 * Builds the news feed for the current person. It loads the items visible to them, refreshes
 * cached values, converts dates from UTC to the person's local time and crops the plain text for
 * preview. Hide ends an item's display by setting its end date to the current UTC time.
 */
using System.Collections.Generic;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Dapper;
using Dapper.Contrib.Extensions;
using HtmlAgilityPack;
using System;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class NewsModel
    {
        public List<NewsToShow> News { get; set;}
        public bool ManageControl { get; set; }

        public NewsModel()
        {                        
            // The query result is turned into a list first, so UpdateCachedValues and the loop
            // below work on the same objects.
            News = NewsToShow.Get(PersonPrincipal.Current.LocalIdentity.Details.iPersonId).ToList();
            NewsToShow.UpdateCachedValues(News);
            foreach (Database.News item in News)
            {
                // Stored dates are UTC; each one is converted once here, and a null ShowEndDate is
                // left as it is.
                item.CreatedDate = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(item.CreatedDate);
                if (item.ShowEndDate != null)
                {
                    item.ShowEndDate = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal((DateTime)item.ShowEndDate);
                }
                // Only the plain Text is cropped; HtmlText is not changed.
                item.Text = StringLib.CropTextToFirstWhitespace(item.Text, 500, 30);
            }
            ManageControl = ShowManageControl();
        }
        public NewsModel(NewsModel model)
        {
            this.News = model.News;
            this.ManageControl = model.ManageControl;
        }
        public static bool ShowManageControl()
        {
            // True when the person holds any role in any section; this is the check that controls
            // whether management links are shown.
            return PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole();
        }
        /// <summary>
        /// Writes UtcNow as ShowEndDate, in the same UTC form the constructor later converts to
        /// local time, and returns the result of Update. If no row has this id, Get returns null
        /// and the next line throws.
        /// </summary>
        public static bool Hide(int id)
        {
            using (var conn = ConnectionScope.Get())
            {
                Database.News news = conn.Connection.Get<Database.News>(id,conn.Transaction);
                news.ShowEndDate = DateTime.UtcNow;
                if(conn.Connection.Update<Database.News>(news, conn.Transaction))
                {
                    return true;
                }
                return false;
            }
        }
    }
}
