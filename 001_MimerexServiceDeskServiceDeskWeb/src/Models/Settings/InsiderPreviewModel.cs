/*
 * Exposes the stored insider preview flag to a view; Get reads the current DbProperty value on
 * each call.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    using Mimerex.API.Common;

    public class InsiderPreviewModel
    {
        public bool Enabled { get; set; }

        public static InsiderPreviewModel Get()
        {
            return new InsiderPreviewModel()
            {
                Enabled = DbProperty.InsiderPreview
            };
        }
    }
}
