using System;
using System.Collections.Generic;
using VelraTro.Model;

namespace VelraTro.Security.Model.Labor
{
    /// <summary>
    /// What a member's identity card says.
    /// </summary>
    public class IDCard
    {
        public string IDNum { get; set; }

        public string Name { get; set; }

        public Gender Gender { get; set; }

        public Nation Nation { get; set; }

        public DateTime Birth { get; set; }

        public string Address { get; set; }

        public string Authority { get; set; }

        /// <summary>
        /// Start and end, as "2015.06.01-2035.06.01".
        /// </summary>
        public string DurationOfValidity { get; set; }

        /// <summary>
        /// File names of the card's photograph on the image host, separated by ',' or ';'.
        /// </summary>
        public string Photograph { get; set; }

        /// <summary>
        /// File names of the card's copies on the image host; the first and the last are sent.
        /// </summary>
        public List<string> IDCopies { get; set; }
    }

    /// <summary>
    /// A team of a project.
    /// </summary>
    public class ProjectTeam
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string OutId { get; set; }
    }
}
