using System;
using System.Collections.Generic;

namespace CommonServices.Models
{
    /// <summary>
    /// The programs of a player account, as PlayerWebSvc.GetPlayerPrograms returns them.
    /// </summary>
    public class Programs
    {
        public Programs()
        {
            Items = new List<ProgramItem>();
        }

        public List<ProgramItem> Items { get; set; }
        public DateTime OfflineExpiryDate { get; set; }
        public int ProgramVersion { get; set; }
    }

    /// <summary>
    /// One program; named as the service's JSON names it.
    /// </summary>
    public class ProgramItem
    {
        public int id { get; set; }
        public string name { get; set; }
    }
}
