using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Servers
{
    /// <summary>
    /// Model for NetScan
    /// </summary>
    public class NetScanModel
    {
        /// <summary>
        /// Server id
        /// </summary>
        public int ServerId { get; set; }
        /// <summary>
        /// NetScan Grid
        /// </summary>
        public NetScanGrid Grid { get; set; }
        /// <summary>
        /// Net scan settings
        /// </summary>
        public NetScanSettingsModel Settings { get; set; }
        /// <summary>
        /// if it is divided into 2 boxes
        /// </summary>
        public bool Popup { get; set; }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id"></param>
        public NetScanModel(int id)
            : base()
        {
            // Both the grid and the settings are loaded for the same server id.
            Grid = new NetScanGrid(id);
            Settings = NetScanSettingsModel.Get(id);
            ServerId = id;
        }
        /// <summary>
        /// Constructor from additional data
        /// </summary>
        /// <param name="additionalData"></param>
        public NetScanModel(Dictionary<string, string> additionalData)
            : base()
        {
            // Built from additional data, this leaves Settings null and ServerId 0. The grid state
            // has to be loaded explicitly here.
            Grid = new NetScanGrid(additionalData);
            Grid.LoadState();
        }
    }
}
