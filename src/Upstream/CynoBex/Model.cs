using System;

namespace VelraTro.Security.Upstream.CynoBex.Model
{
    /// <summary>
    /// A company that takes part in a project on the platform.
    /// </summary>
    public class Participants
    {
        public string Name { get; set; }

        public string ProjectId { get; set; }

        public string CompanyNature { get; set; }

        public string SocialcreditNumber { get; set; }
    }

    /// <summary>
    /// A team of a participant.
    /// </summary>
    public class Team
    {
        public string Name { get; set; }

        public string ParticipantsId { get; set; }

        public string ProjectId { get; set; }

        public string TeamWorkerType { get; set; }
    }

    /// <summary>
    /// A labourer of a team; the files are base64 JPEG.
    /// </summary>
    public class Labour
    {
        public string ProjectId { get; set; }

        public string WorkerTypeName { get; set; }

        public string Cellphone { get; set; }

        public string ParticipantsId { get; set; }

        public string TeamId { get; set; }

        public string IDCard { get; set; }

        public string Name { get; set; }

        public string Gender { get; set; }

        public string Nation { get; set; }

        public string Birthday { get; set; }

        public string Address { get; set; }

        public string Issuing { get; set; }

        public string DateStart { get; set; }

        public string DateEnd { get; set; }

        public string HeadFile { get; set; }

        public string AvatarFile { get; set; }

        public string IDCardFile { get; set; }

        public string IDCardFileBack { get; set; }

        public int OutStatus { get; set; }
    }

    /// <summary>
    /// A staff member of a team; the files are base64 JPEG.
    /// </summary>
    public class Staff
    {
        public string ProjectId { get; set; }

        public string Role { get; set; }

        public string Cellphone { get; set; }

        public string ParticipantsId { get; set; }

        public string TeamId { get; set; }

        public string IDCard { get; set; }

        public string RealName { get; set; }

        public string Gender { get; set; }

        public string Nation { get; set; }

        public string Birthday { get; set; }

        public string Address { get; set; }

        public string Issuing { get; set; }

        public string DateStart { get; set; }

        public string DateEnd { get; set; }

        public string HeadFile { get; set; }

        public string IDCardFile { get; set; }

        public string IDCardFileBack { get; set; }

        public int OutStatus { get; set; }
    }

    /// <summary>
    /// One clock-in; Image is base64.
    /// </summary>
    public class Attendance
    {
        public string ProjectId { get; set; }

        public string PersonnelId { get; set; }

        public string PersonnelType { get; set; }

        public string Sn { get; set; }

        public string Image { get; set; }

        public DateTime Time { get; set; }
    }

    /// <summary>
    /// One of the platform's participant types.
    /// </summary>
    public class ParticipantsTypeItem
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
