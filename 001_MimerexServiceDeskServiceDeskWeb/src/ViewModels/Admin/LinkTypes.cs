/*
 * View models for the link type admin pages: a list model that creates its grid, and an edit model
 * for a node relation type. The edit model holds form defaults and select lists for line style and
 * multiplicity, and a nested AutoMapper profile copies it onto NodeRelationType. Multiplicity is
 * kept as localized display text, and OneToMany is derived by comparing that text with the
 * localized one-to-many label.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Mimerex.API.Common.Model.Database;
using System.ComponentModel.DataAnnotations;
using AutoMapper;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin
{
    public class LinkTypesViewModel
    {
        public Models.Admin.Scripts.LinkTypesGrid Grid { get; set; }

        public LinkTypesViewModel()
        {
            Grid = new Models.Admin.Scripts.LinkTypesGrid();
        }
    }

    public class EditLinkTypeViewModel
    {
        /// <summary>
        /// Defaults for a new link type: directional, cyclic, a solid line in colour #50504f,
        /// behaviour id 1, one-to-many multiplicity, and no effect on node health.
        /// </summary>
        public EditLinkTypeViewModel()
        {
            Directional = true;
            NodeRelationTypeBehaviorId = 1;
            Cyclic = true;
            LineStyle = "solid";
            Multiplicity = Localization.OneToMany;
            LineColor = "#50504f";
            AffectsNodeHealth = false;
        }

        public int? Id { get; set; }
        public string BeginName { get; set; }
        public string EndName { get; set; }
        public bool Directional { get; set; }
        public bool Cyclic { get; set; }
        public bool AffectsNodeHealth { get; set; }
        public int NodeRelationTypeBehaviorId { get; set; }
        public string LineStyle { get; set; }
        public string LineColor { get; set; }
        /// <summary>
        /// Computed on each read, true only when Multiplicity equals Localization.OneToMany
        /// exactly; any other value, including null or ManyToMany, yields false.
        /// </summary>
        public bool OneToMany => Localization.OneToMany.Equals(Multiplicity);
        public string Multiplicity { get; set; }

        /// <summary>
        /// Builds a new list on each get and marks the entry whose value equals LineStyle as
        /// selected. A style other than solid, dashed or dotted leaves no entry selected.
        /// </summary>
        public IEnumerable<SelectListItem> LineStylesList
        {
            get
            {
                return new List<SelectListItem>()
                {
                    new SelectListItem() { Text = Localization.Solid, Value = "solid", Selected = "solid" == LineStyle } ,
                    new SelectListItem() { Text = Localization.Dashed, Value = "dashed", Selected = "dashed" == LineStyle },
                    new SelectListItem() { Text = Localization.Dotted, Value = "dotted", Selected = "dotted" == LineStyle}
                };
            }
        }
        /// <summary>
        /// The item values are the localized labels themselves, so a posted Multiplicity is
        /// localized text, and that is the form OneToMany compares against.
        /// </summary>
        public IEnumerable<SelectListItem> OneToManyList
        {
            get
            {
                return new List<SelectListItem>()
                {
                    new SelectListItem() { Text = Localization.OneToMany, Value = Localization.OneToMany, Selected = Multiplicity == Localization.OneToMany } ,
                    new SelectListItem() { Text = Localization.ManyToMany, Value = Localization.ManyToMany, Selected = Multiplicity == Localization.ManyToMany}
                };
            }
        }

        /// <summary>
        /// Maps onto NodeRelationType by matching member names; no member is configured explicitly.
        /// </summary>
        class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<EditLinkTypeViewModel, NodeRelationType>();
            }
        }
    }
}
