/*
 * Builds the edit form model for an SLA, extending tSla with flags, the previous name and
 * description, and custom columns from tSlaCust. Id 0 gives a blank model for a new record; any
 * other id loads the row, copies the name and description into the old-value fields, and swaps in
 * custom columns bound to that id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas
{
    public class SlaEditModel : tSla
    {
        [Required]
        public override string sSla { get { return base.sSla; } set { base.sSla = value; } }

        public bool slaReaction { get; set; } = false;

        public bool slaDeadline { get; set; } = false;

        public string sSlaOld { get; set; } = null;

        public string mSlaDescOld { get; set; } = null;

        public CustomColumns customCols { get; set; }

        /// <summary>
        /// Dapper also calls this constructor when mapping rows, so the new-record custom columns
        /// exist first and Get replaces them afterwards.
        /// </summary>
        public SlaEditModel()
        {
            customCols = new CustomColumns(true, "tSlaCust");
        }

        public static SlaEditModel Get(int slaId)
        {
            if (slaId == 0)
            {
                return new SlaEditModel();
            }
            using (var info = ConnectionScope.Get())
            {
                // An unknown nonzero id gives null here, which is answered as not found.
                SlaEditModel model = info.Connection.Query<SlaEditModel>(@"SELECT iSlaId
      ,sSla
      ,sSla as sSlaOld
      ,mSlaDesc
      ,mSlaDesc as mSlaDescOld
      ,nSlaDeadlineHours
      ,nSlaReactionHours
      ,sSlaContract
      ,mSlaNotes
      ,nSlaQuality
      ,liOpeningHoursId
      ,Pause
  FROM tSla
  WHERE iSlaId = @id", new { id = slaId }, transaction: info.Transaction).SingleOrDefault();
                if (model == null) throw new Infrastructure.CustomHttpException(System.Net.HttpStatusCode.NotFound);
                // Replaces the custom columns made by the constructor with ones tied to the loaded
                // SLA id.
                model.customCols = new CustomColumns(slaId, "tSlaCust");
                return model;
            }
        }
    }
}
