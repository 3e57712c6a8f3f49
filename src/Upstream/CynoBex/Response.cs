using System.Collections.Generic;
using VelraTro.Security.Upstream.CynoBex.Model;

namespace VelraTro.Security.Upstream.CynoBex.Response
{
    /// <summary>
    /// The platform's answer; Error 0 is success.
    /// </summary>
    public class ResponseBase
    {
        /// <summary>
        /// An answer without an Error field reads as 0, and so as success.
        /// </summary>
        public int Error { get; set; }

        public string Message { get; set; }

        public bool IsSuccessful => Error == 0;
    }

    public class ParticipantsResponse : ResponseBase
    {
        public string ParticipantsId { get; set; }
    }

    public class TeamResponse : ResponseBase
    {
        public string TeamId { get; set; }
    }

    public class LabourResponse : ResponseBase
    {
        public string LabourId { get; set; }
    }

    public class StaffResponse : ResponseBase
    {
        public string StaffId { get; set; }
    }

    /// <summary>
    /// The platform returns no id for a clock-in.
    /// </summary>
    public class AttendanceResponse : ResponseBase
    {
    }

    public class ParticipantsTypeResponse : ResponseBase
    {
        public List<ParticipantsTypeItem> Items { get; set; }
    }
}
