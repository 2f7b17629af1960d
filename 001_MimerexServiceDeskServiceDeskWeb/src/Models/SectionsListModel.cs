/*
 * Wraps the sections grid and restores its saved state together with a selection posted back as a
 * comma-separated id list.
 */
using System;
using System.Web;
using System.ComponentModel.DataAnnotations;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SectionsListModel
    {
        [Display(Name = "Services", ResourceType = typeof(Localization))]
        public HdSectionList SectionsGrid { get; set; }
        public virtual string GridType {get; set;}

        public string SelectedIDs { get; set; }

        /// <summary>
        /// SectionsGrid must be set before this is called. The ids are added as raw split strings
        /// and are not trimmed, so "3,7" adds "3" and "7", but "3, 7" adds " 7". A null or empty
        /// SelectedIDs adds nothing.
        /// </summary>
        public void SetGrid()
        {
            SectionsGrid.ShowViews = false;
            SectionsGrid.LoadState();
            if (!string.IsNullOrEmpty(SelectedIDs))
            {
                SectionsGrid.SelectedKeyValues.AddRange(SelectedIDs.Split(','));
            }
        }
    }
}
