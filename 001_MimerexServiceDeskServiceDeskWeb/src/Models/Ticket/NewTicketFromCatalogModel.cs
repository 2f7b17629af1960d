/*
 * Prepares the view model for creating a ticket from a catalog section: it fills in the current
 * person as requester and loads section-specific columns, restricted object classes and FAQ sets.
 * The parameterless constructor builds a fresh view model with attachment, cost, shared-person and
 * upload defaults. The section constructor chains to it and adds section data only when an id is
 * given. The view-model constructor wraps an existing view model instead and reloads its columns
 * from the section id it already holds.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket;
using System;
using System.Configuration;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket
{
    public class NewTicketFromCatalogModel : NewTicketModel
    {
        /// <summary>
        /// Hides the base property so callers get the catalog view model type; the getter casts and
        /// throws InvalidCastException if the base holds another view model type, so every
        /// constructor stores a NewTicketFromCatalogViewModel.
        /// </summary>
        public new NewTicketFromCatalogViewModel ViewModel
        {
            get
            {
                return (NewTicketFromCatalogViewModel)base.ViewModel;
            }
            set
            {
                base.ViewModel = value;
            }
        }

        public NewTicketFromCatalogModel(NewTicketFromCatalogViewModel viewModel)
        {
            ViewModel = viewModel;
            ViewModel.FAQModelWrapper = new FAQModelWrapper();
            ViewModel.Columns = Database.tHdSection.NewTicketTypeColumns(ViewModel.liHdTicketHdSectionId);
            SetShowRequestedFor();
        }        

        public NewTicketFromCatalogModel()
        {
            ViewModel = new NewTicketFromCatalogViewModel()
            {
                Attachments = new AttachmentsModel(),
                Cost = new WorkTimeCostModel(),
                uploadGuid = Guid.Empty,
                SharedPerson = new SharedPersonModel(PersonPrincipal.CurrentPerson),
                UniqueUploadId = Guid.NewGuid(),
                FAQModelWrapper = new FAQModelWrapper(),
                RequestedForEnabled = false,
                RequesterAccountId = PersonPrincipal.CurrentPerson.liAccountId,
                IsRequesterShared = PersonPrincipal.CurrentPerson.bPersonShared
            };

            SetRequesterId(PersonPrincipal.CurrentPersonId);
            PresetDeviceCode();
        }

        public NewTicketFromCatalogModel(int? sectionId)
            : this()
        {
            // Without a section id only the defaults from the parameterless constructor apply, but
            // the in-text image conversion below still runs.
            if (sectionId.HasValue)
            {
                SetSectionId(sectionId.Value);
                CustomColumns = new CustomColumns(true, ViewModel.liHdTicketHdSectionId);
                ViewModel.Columns = Database.tHdSection.NewTicketTypeColumns(ViewModel.liHdTicketHdSectionId);
                ViewModel.ObjectRestrictedClassIds = sectionService.GetObjectRestrictedClassIds(ViewModel.liHdTicketHdSectionId);
                ResetFaq();
            }
            ViewModel.RequestDescription = AttachmentHelper.InsertIntextImageTemporaryToHtml(ViewModel.RequestDescription, ViewModel.UniqueUploadId);
        }

        public void SetFormCaption(int ticketTypeId)
        {
            ViewModel.FormCaption = tHdSection.GetFormHeading(ticketTypeId, false);
        }

        public void ResetFaq()
        {
            // A section id of zero or less leaves both FAQ sets untouched; the knowledge set is
            // built only when the Kb app setting is exactly "1", while the news set is built for
            // any positive section.
            if (ViewModel.liHdTicketHdSectionId > 0)
            {
                if (ConfigurationManager.AppSettings["Kb"].CompareTo("1") == 0)
                {
                    ViewModel.FAQModelWrapper.knowledgeFaqSet = new KnowledgeFAQSet(ViewModel.liHdTicketHdSectionId);
                }

                ViewModel.FAQModelWrapper.newsFaqSet = new NewsFAQSet(ViewModel.liHdTicketHdSectionId);
            }
        }
    }
}
