/*
 * Represents one relation between two tickets for editing. Constructors load a stored
 * TicketRelation row and orient it to the ticket being viewed. Create, Update and Remove write the
 * relation back through ConnectionScope with Dapper. GetRelation looks up the label text in
 * RelationBeginName in All to decide whether the two ticket ids are stored as given or swapped, so
 * the label and both ticket ids must be set before any write. Composite ids pack a type id and a
 * side into one integer.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class RelationModel
    {
        /// <summary>
        /// One selectable relation label, meaning a type seen from one side. A directional type
        /// appears twice with the same Id, once per Side, so Id alone does not identify an item.
        /// </summary>
        public class TicketRelationTypeItem
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string LocalizedName { get; set; }
            public int Side { get; set; }
            public string OtherSide { get; set; }
            public bool Directional { get; set; }

            /// <summary>
            /// Puts Id in the upper bits and Side in the low bits: Id 3 and Side 1 give 196608 | 1
            /// = 196609, and the two static decoders turn that back into 3 and 1.
            /// </summary>
            public int CompositeId
            {
                get { return (Id << 16) | Side; }
            }
        }


        private int? _beginTicketId = null;
        [Display(ResourceType = typeof(Localization), Name = "RelationType")]
        public string RelationBeginName { get; set; }
        public int RelationTypeId { get; set; }

        public int? RelationId { get; set; }

        public string InvalidInputTextTicketBegin { get; set; }
        public string InvalidInputTextTicketEnd { get; set; }

        [Display(ResourceType = typeof(Localization), Name = "Request")]
        public int? BeginTicketId
        {
            // Every read re-parses the text: with InvalidInputTextTicketBegin "42", the getter
            // returns 42 and stores it even after the setter assigned 7. Null or non-numeric text
            // leaves the stored value in place.
            get
            {
                int outInt;
                if (int.TryParse(InvalidInputTextTicketBegin, out outInt))
                {
                    _beginTicketId = outInt;
                }
                return _beginTicketId;
            }
            set { _beginTicketId = value; }
        }

        private int? _endTicketId = null;
        [Display(ResourceType = typeof(Localization), Name = "Request")]
        public int? EndTicketId
        {
            get
            {
                int outInt;
                if (int.TryParse(InvalidInputTextTicketEnd, out outInt))
                {
                    _endTicketId = outInt;
                }
                return _endTicketId;
            }
            set { _endTicketId = value; }
        }

        public string EndTicketName { get; set; }

        /// <summary>
        /// Defaults to the Parent type and takes the Begin-side label, because All lists Begin
        /// items first.
        /// </summary>
        public RelationModel()
        {
            RelationTypeId = (int)TicketRelationType.TicketRelationTypeEnum.Parent;
            RelationBeginName = All.Where(i => i.Id == (int)TicketRelationType.TicketRelationTypeEnum.Parent).FirstOrDefault().Name;
        }

        /// <summary>
        /// Orients the loaded relation so that endTicketId ends up in EndTicketId. Throws
        /// InvalidOperationException if endTicketId is neither of the stored tickets.
        /// </summary>
        public RelationModel(int id, int endTicketId)
        {
            this.RelationId = id;
            using (var s = Infrastructure.Data.ConnectionScope.Get())
            {
                var rel = s.Connection.Get<TicketRelation>(id, s.Transaction);

                var all = All;
                this.RelationTypeId = rel.TicketRelationTypeId;
                this.BeginTicketId = rel.BeginHdTicketId;
                this.EndTicketId = rel.EndHdTicketId;
                if (BeginTicketId != endTicketId && EndTicketId != endTicketId)
                {
                    throw new InvalidOperationException();
                }

                // When ticket is end in relation, it must be flip-flopped
                if (EndTicketId != endTicketId)
                {
                    // The given ticket is the stored begin, so the ids are swapped. Stored 10→20
                    // with endTicketId 10 gives BeginTicketId 20 and EndTicketId 10. The label
                    // becomes the End-side name, or for a non-directional type its only item.
                    BeginTicketId = EndTicketId;
                    EndTicketId = endTicketId;
                    this.RelationBeginName = all.Where(r => r.Id == rel.TicketRelationTypeId && (!r.Directional || r.Side == (int)TicketRelationType.TicketRelationTypeSide.End)).FirstOrDefault().Name;
                }
                else
                {
                    // The given ticket is already the stored end, so the ids stay as stored and
                    // the Begin-side label is used.
                    this.RelationBeginName = all.Where(r => r.Id == rel.TicketRelationTypeId && r.Side == (int)TicketRelationType.TicketRelationTypeSide.Begin).FirstOrDefault().Name;
                }
            }
        }

        public RelationModel(int id)
        {
            this.RelationId = id;
            using (var s = Infrastructure.Data.ConnectionScope.Get())
            {
                var rel = s.Connection.Get<TicketRelation>(id, s.Transaction);

                var all = All;
                this.RelationTypeId = rel.TicketRelationTypeId;
                this.BeginTicketId = rel.BeginHdTicketId;
                this.EndTicketId = rel.EndHdTicketId;
                this.RelationBeginName = all.Where(r => r.Id == rel.TicketRelationTypeId && r.Side == (int)TicketRelationType.TicketRelationTypeSide.Begin).FirstOrDefault().Name;
            }
        }

        /// <summary>
        /// Soft delete that stamps the current person and the database server's UTC time on the
        /// row. Afterwards RelationId is null, so a later GetRelation builds a new object instead
        /// of loading this row.
        /// </summary>
        public void Remove()
        {
            if (RelationId == null)
            {
                throw new InvalidOperationException();
            }
            using (var s = Infrastructure.Data.ConnectionScope.Get())
            {
                s.Connection.Execute(
                    "UPDATE TicketRelation SET RemovedByPersonId=@personId, Removed=GETUTCDATE() WHERE id=@relationId",
                    new
                    {
                        relationId=RelationId.Value,
                        personId = PersonPrincipal.CurrentPersonId,
                    },
                    s.Transaction);
            }
            RelationId = null;
        }
        /// <summary>
        /// Replaces the stored row with a new one inside a transaction, which is rolled back and
        /// the exception rethrown on any failure.
        /// </summary>
        public void Update()
        {
            if (RelationId == null)
            {
                throw new InvalidOperationException();
            }
            using (var s = Infrastructure.Data.ConnectionScope.Get())
            {
                try
                {
                    s.BeginTransaction();
                    // A label that matches no item makes Update return without a change or an
                    // error.
                    if (GetRelation() == null)
                    {
                        s.RollbackTransaction();
                        return;
                    }

                    // Remove must run first: clearing RelationId makes Create's GetRelation start
                    // from a new TicketRelation, so a new row is inserted. Create then runs
                    // CheckRelation and throws if it fails.
                    Remove();
                    Create(BeginTicketId.Value, EndTicketId.Value);

                    s.CommitTransaction();
                }
                catch (Exception)
                {
                    s.RollbackTransaction();
                    throw;
                }
            }
        }

        public bool CheckRelation()
        {
            var rel = this.GetRelation();
            if (rel == null)
            {
                return false;
            }
            // Returns false when the label matches no type; Create refuses to insert on false.
            return rel.CheckDuplicity(); ;

        }

        /// <summary>
        /// Rebuilt on every read for the current person's locale. For 3 types of which 2 are
        /// directional, it returns 3 Begin items followed by 2 End items.
        /// </summary>
        public IEnumerable<TicketRelationTypeItem> All
        {
            get
            {
                var all = TicketRelationType.GetAllLocalized(PersonPrincipal.CurrentPerson.LocaleId());
                var query = all.Select(rt =>
                                new TicketRelationTypeItem()
                                {
                                    Id = rt.id,
                                    Name = rt.BeginName,
                                    LocalizedName = rt.LocalizedBeginName,
                                    OtherSide = rt.EndName,
                                    Directional = rt.Directional,
                                    Side = (int)TicketRelationType.TicketRelationTypeSide.Begin
                                }).ToList();

                query.AddRange(
                    all.Where(rt => rt.Directional)
                    .Select(
                    rt =>
                        new TicketRelationTypeItem()
                        {
                            Id = rt.id,
                            Name = rt.EndName,
                            LocalizedName = rt.LocalizedEndName,
                            OtherSide = rt.BeginName,
                            Directional = rt.Directional,
                            Side = (int)TicketRelationType.TicketRelationTypeSide.End
                        })
                );
                return query;
            }
        }

        /// <summary>
        /// Matches Name, not LocalizedName, and the first match wins. For an End-side label the
        /// ticket ids are swapped, so the row always stores the Begin direction. The type comes
        /// from RelationTypeId. Both ticket ids must have values, otherwise .Value throws.
        /// </summary>
        private TicketRelation GetRelation()
        {
            TicketRelation result = null;
            var currentRelation = All.Where(i => i.Name == this.RelationBeginName).FirstOrDefault();
            if (currentRelation == null)
            {
                return null;
            }

            using (var s = Infrastructure.Data.ConnectionScope.Get())
            {
                // With a RelationId the stored row is loaded and then changed in memory; without
                // one, a new unsaved object is used.
                result = (this.RelationId == null) ? new TicketRelation() : s.Connection.Get<TicketRelation>(this.RelationId.Value, s.Transaction);
              
                result.TicketRelationTypeId = RelationTypeId;
                if (currentRelation.Side == (int)TicketRelationType.TicketRelationTypeSide.Begin)
                {
                    result.BeginHdTicketId = BeginTicketId.Value;
                    result.EndHdTicketId = EndTicketId.Value;
                }
                else
                {
                    result.EndHdTicketId = BeginTicketId.Value;
                    result.BeginHdTicketId = EndTicketId.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// The label is the opposite side of the encoded one: side End yields BeginName and any
        /// other side yields EndName. This overwrites the Parent defaults set by the constructor.
        /// </summary>
        public static RelationModel GetByCompositeId(int relCompositeId)
        {
            var model = new RelationModel();
            int side = GetSideFromCompositeId(relCompositeId);
            int relId = GetTypeIdFromCompositeId(relCompositeId);
            var relType = TicketRelationType.GetById(relId);
            model.RelationTypeId = relType.id;
            model.RelationBeginName = side == (int)TicketRelationType.TicketRelationTypeSide.End ? relType.BeginName : relType.EndName;
    
            return model;
        }
       
        public static int GetTypeIdFromCompositeId(int relCompositeId)
        {
            return relCompositeId >> 16;
        }
        public static int GetSideFromCompositeId(int relCompositeId)
        {
            // Only the two low bits are kept, so a side above 3 does not survive the round trip.
            return relCompositeId & 0x3;
        }

        /// <summary>
        /// Sets the ids first because CheckRelation and Create() both read them. A failed check
        /// throws before anything is written.
        /// </summary>
        public void Create(int beginTicketId, int endTicketId, bool checkRelation = true)
        {
            this.BeginTicketId = beginTicketId;
            this.EndTicketId = endTicketId;
            if (checkRelation && !this.CheckRelation())
            {
                throw new InvalidOperationException();
            }

            this.Create();
        }

        /// <summary>
        /// Inserts without a duplicity check and clears any removal data a loaded row carries.
        /// Created is set by a second UPDATE from the application's UTC clock, and RelationId then
        /// holds the new id.
        /// </summary>
        public void Create()
        {

            var rel = GetRelation();
            rel.Removed = null;
            rel.RemovedByPersonId = null;

            using (var s = Infrastructure.Data.ConnectionScope.Get())
            {
                s.Connection.Insert(rel, s.Transaction);
                // jelikož nemám našablonovaný PersonPrincipal a chci CreatedByPersonId ztvrdit, tak tady musím do udpatnout následující příkazem.
                s.Connection.Execute(
                    "UPDATE TicketRelation SET CreatedByPersonId=@personId, Created=@utcNow WHERE id=@relationId",
                    new
                    {
                        relationId = rel.id,
                        personId = PersonPrincipal.CurrentPersonId,
                        utcNow = DateTime.UtcNow,
                    },
                    s.Transaction);
            }
            this.RelationId = rel.id;
        }
    }
}
