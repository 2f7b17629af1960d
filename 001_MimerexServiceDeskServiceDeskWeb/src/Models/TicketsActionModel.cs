/*
 * Base for actions on several tickets given as comma-separated ids. The constructor removes
 * duplicate ids and fills TicketList, keeping all, removed only or non-removed only tickets.
 * GetHTMLTooltip lists them as newline-separated text of about 512 characters at most, and
 * Signature uses the first ticket. Subclasses supply Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public abstract class TicketsActionModel
    {
        /// <summary>
        /// A validation error that records which ticket failed.
        /// </summary>
        public class TicketsActionValidationException : Models.Exceptions.ValidationException
        {
            public int TicketId { get; private set; }

            public TicketsActionValidationException(int ticketId, string message)
                : base(message)
            {
                TicketId = ticketId;
            }

            public TicketsActionValidationException(int ticketId, string format, params object[] args)
                : base(format, args)
            {
                TicketId = ticketId;
            }
        }

        #region Model properties

        public List<tHdTicket> TicketList;
        private string _TicketIds;

        public bool Popup { get; set; }

        public abstract void Execute();

        #endregion

        #region Form fields

        /// <summary>
        /// Marked as key with the Dapper.Contrib attribute.
        /// </summary>
        [Key]
        public string TicketIds
        {
            get
            {
                return _TicketIds;
            }
            set
            {
                _TicketIds = value;
            }
        }

        #endregion
        public WorkTimeCostModel Cost { get; set; }

        #region Constructors

        public TicketsActionModel() : base()
        {
            TicketIds = "";
            TicketList = new List<tHdTicket>();
            Popup = false;
        }

        public TicketsActionModel(string ticketIds, FillTicketList option) : base()
        {
            // ticketIds must not be null. Example: "5,7,5" becomes "5,7"; this constructor leaves
            // Popup and Cost at their defaults.
            IEnumerable<string> ids = ticketIds.Split(',')?.Distinct() ?? new List<string>();
            TicketIds = string.Join(",", ids);
            FillList(option);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Each call starts a new list. Blank ids give an empty list, null entries are skipped and
        /// an unknown option acts like All.
        /// </summary>
        public void FillList(FillTicketList option = FillTicketList.All)
        {
            TicketList = new List<tHdTicket> ();

            if (String.IsNullOrWhiteSpace(TicketIds)) { return; }

            List<tHdTicket> tmpTicketList = tHdTicket.GetSelectedList(TicketIds).ToList();

            foreach (tHdTicket ticket in tmpTicketList)
            {
                if (ticket == null) { continue; }

                switch (option)
                {
                    case FillTicketList.All: TicketList.Add(ticket); break;
                    case FillTicketList.OnlyNotRemoved: if (ticket.dHdTicketRemoved == null) { TicketList.Add(ticket); } break;
                    case FillTicketList.OnlyRemoved: if (ticket.dHdTicketRemoved != null) { TicketList.Add(ticket); } break;
                    default: { TicketList.Add(ticket); break; }
                }
            }
        }

        public int GetTicketCount()
        {            
            return TicketList.Count;
        }

        /// <summary>
        /// Before adding each ticket it checks the length. Once the text passes 512 characters it
        /// cuts at the last newline, cuts once more if that newline lay after index 507, and adds
        /// "\n...". Example: with newlines at 590 and 480 in 600 characters, 480 remain plus
        /// "\n...". Text may pass 512 by the last ticket added, and Count keeps a newline off the
        /// end.
        /// </summary>
        public string GetHTMLTooltip()
        {
            string HTMLTooltip = "";
            int Count = 0;
            
            foreach (tHdTicket ticket in TicketList)
            {
                if (HTMLTooltip.Length > 512)
                {
                    int last = HTMLTooltip.LastIndexOf("\n");
                    if (last > 507)
                    {
                        HTMLTooltip = HTMLTooltip.Remove(last);
                        last = HTMLTooltip.LastIndexOf("\n");
                    }
                    HTMLTooltip = HTMLTooltip.Remove(last);
                    HTMLTooltip += "\n...";
                    break;
                }
                HTMLTooltip += ticket.ToString();
                Count++;
                if (Count < TicketList.Count) { HTMLTooltip += "\n"; }
            }
            return HTMLTooltip;
        }

        #endregion

        /// <summary>
        /// Uses the first ticket's id, or 0 when the list is empty.
        /// </summary>
        public string Signature => Infrastructure.PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(TicketList.FirstOrDefault()?.iHdTicketId ?? 0, 0);
            
    }
}
