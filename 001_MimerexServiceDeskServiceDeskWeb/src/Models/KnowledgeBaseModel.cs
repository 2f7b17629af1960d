/*
 * Holds the current person's id and knowledge-management permission, both read once at
 * construction, plus optional search text and a selected service for the knowledge base view.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System.ComponentModel.DataAnnotations;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	public class KnowledgeBaseModel
    {
		#region public methods 

		public KnowledgeBaseModel()
		{
            canManage = PersonPrincipal.CurrentPerson.CanManageKnowledges();
            PersonID = PersonPrincipal.CurrentPerson.iPersonId;
        }
        
        /// <summary>
        /// Same as the parameterless constructor, but it also keeps the search expression;
        /// searchIncludingSubordinateServices starts false in both.
        /// </summary>
        public KnowledgeBaseModel(string searchExp)
        {
            PersonID = PersonPrincipal.CurrentPerson.iPersonId;
            canManage = PersonPrincipal.CurrentPerson.CanManageKnowledges();
            searchedText = searchExp;
        }
		#endregion

        #region member variables

        public bool canManage;
        public bool searchIncludingSubordinateServices;
        public string searchedText;
        public int PersonID;


        /// <summary>
        /// The label text comes from the Service entry of the Localization resources.
        /// </summary>
        [Display(Name = "Service", ResourceType = typeof(Localization))]
        public int liHdTicketHdSectionIdKb { get; set; }


        #endregion

    }
}
