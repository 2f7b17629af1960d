/*
 * Extends the Webhook entity with its topic name, and with its creation and last-invocation times
 * shown in the current user's local time. LoadModel fetches the webhook by id and returns null
 * when it does not exist. Otherwise it copies the webhook into this type with AutoMapper and adds
 * the topic name, which stays null when no topic is found. The profile maps in both directions, so
 * the form model can also be mapped back to a Webhook.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using AutoMapper;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Settings
{
    /// <summary>
    /// Доп. информация о Webhook-а для формы редактирования
    /// </summary>
    public class WebhookDetailViewModel : Webhook
    {

        #region properties

        public string TopicName { get; set; }

        public string LastInvokedString
        {
            get
            {
                // LastInvoked is null until the webhook has run, and the view then gets an empty
                // string. The "g" format is the culture's short date plus short time.
                if (LastInvoked != null)
                    return PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal((DateTime)LastInvoked).ToString("g");
                
                
                return string.Empty;
            }
        }

        public string CreatedString
        {
            get
            {
                // Unlike LastInvokedString, this has no null branch and always converts Created.
                return PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal((DateTime)Created).ToString("g");
            }
        }
        #endregion

        #region public methods

        

        public static WebhookDetailViewModel LoadModel(int id)
        {
            var webhookService = new WebhookService();
            // A new mapper is created from the shared configuration on each call.
            var mapper = AutoMapperConfig.Configuration.CreateMapper();
            var webhook = webhookService.GetById(id);

            if (webhook == null)
                return null;

            var topic = webhookService.GetTopicById(webhook.TopicId);
           
            var model = mapper.Map<WebhookDetailViewModel>(webhook);
            // The null-conditional leaves TopicName null instead of throwing when the topic lookup
            // returns null.
            model.TopicName = topic?.Name;

            return model;
        } 

        #endregion

        #region AutoMapper

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<Webhook, WebhookDetailViewModel>()
                    .ReverseMap();
            }
        }
        #endregion
    }
}
