using System;
using System.Collections.Generic;
using VelraTro.Security.Model.Labor;

namespace VelraTro.Security.Model
{
    /// <summary>
    /// Where and as whom a provider reaches its platform.
    /// </summary>
    public class AuthInfo
    {
        public string EndPoint { get; set; }

        public string AppKey { get; set; }

        public string OrgOutId { get; set; }
    }

    /// <summary>
    /// The outcome of one push, written back with the record it belongs to.
    /// </summary>
    public class UpstreamResult
    {
        public string Code { get; set; }

        public string Message { get; set; }

        public bool IsSuccessful { get; set; }

        public string ProviderName { get; set; }
    }

    /// <summary>
    /// A project with the companies that take part in it.
    /// </summary>
    public class PushProjectRequest
    {
        public List<ProjectCorp> Corps { get; set; }
    }

    /// <summary>
    /// A company that takes part in a project.
    /// </summary>
    public class ProjectCorp
    {
        public string Name { get; set; }

        public string SocialCreditCode { get; set; }

        /// <summary>
        /// The company's type code, from 1 to 11; any other is "其他".
        /// </summary>
        public long CorpType { get; set; }

        public string OutId { get; set; }
    }

    /// <summary>
    /// A member of a project's team: staff when IdentityType is 1, else a labourer.
    /// </summary>
    public class PushPersonnelRequest
    {
        public ProjectTeam Team { get; set; }

        public int IdentityType { get; set; }

        public string CorpOutId { get; set; }

        public string PositionName { get; set; }

        public string PhoneNum { get; set; }

        public string Mugshot { get; set; }

        public IDCard IDCard { get; set; }

        /// <summary>
        /// 2 when the member has left the project.
        /// </summary>
        public int Status { get; set; }

        public string OutId { get; set; }
    }

    /// <summary>
    /// One clock-in of a member.
    /// </summary>
    public class AttendanceItem
    {
        public int IdentityType { get; set; }

        public string ProjectPersonnelOutId { get; set; }

        public string Sn { get; set; }

        public string FileName { get; set; }

        public DateTime Time { get; set; }
    }
}
