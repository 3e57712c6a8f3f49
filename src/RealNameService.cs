/*
 * Pushes project participants, teams, personnel and attendance records to an upstream real-name
 * service over HTTP, and records each reply through the base class's SyncWriteResult. Each push
 * builds a typed request with auth.AppKey as IV, passes it through SetRequestProject for the
 * endpoint, logger and service provider, then runs it with the named HttpClient and the shared
 * JSON settings. Upstream ids from successful replies are written back onto the local corp, team
 * and person objects, and later requests carry such out ids (CorpOutId, Team.OutId,
 * ProjectPersonnelOutId). Photos are downloaded, optionally resized and re-encoded, and sent as
 * base64 strings.
 */
using VelraTro.CAP;
using VelraTro.Model;
using VelraTro.Security.Upstream.CynoBex.Model;
using VelraTro.Security.Upstream.CynoBex.Request;
using VelraTro.Security.Upstream.CynoBex.Response;
using VelraTro.Security.Model;
using VelraTro.Security.Model.Labor;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Caching;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace VelraTro.Security.Upstream.CynoBex
{
    /// <summary>
    /// Registered under ProviderName through ProviderAttribute, and implements the base class's
    /// push operations for this upstream.
    /// </summary>
    [Description("中国华西智慧工地管理系统")]
    [ProviderAttribute(ProviderName)]
    public class RealNameService : BaseRealNameService
    {
        /// <summary>
        /// Also used as the name of the HttpClient taken from the factory in every call.
        /// </summary>
        internal const string ProviderName = @"CynoBex";

        private readonly IHttpClientFactory _clientFactory;

        private readonly IServiceProvider _service;

        private readonly ILogger _logger;

        private readonly ICache _cache;

        /// <summary>
        /// Built once on first access and then shared by all instances.
        /// </summary>
        private static JsonSerializerSettings _jsonSettings;

        /// <summary>
        /// Lazily builds the settings: compact output, no type names, unknown members and null
        /// values ignored, dates read as local time, plus the JsonDateTimeConverter for date
        /// formatting.
        /// </summary>
        private static JsonSerializerSettings JsonSettings
        {
            get
            {
                if (_jsonSettings is null)
                {
                    _jsonSettings = new JsonSerializerSettings
                    {
                        Formatting = Formatting.None,
                        TypeNameHandling = TypeNameHandling.None,
                        MissingMemberHandling = MissingMemberHandling.Ignore,
                        DateTimeZoneHandling = DateTimeZoneHandling.Local,
                        NullValueHandling = NullValueHandling.Ignore
                    };
                    _jsonSettings.Converters.Add(new JsonDateTimeConverter());
                }
                return _jsonSettings;
            }
        }

        public RealNameService(
            IHttpClientFactory clientFactory,
            IServiceProvider service,
            ICapPublisher capPublisher,
            IWebHostEnvironment env,
            ICache cache,
            ILoggerFactory loggerFactory)
            : base(capPublisher, env, loggerFactory)
        {
            _cache = cache;
            _clientFactory = clientFactory;
            _service = service;
            // The class keeps its own typed logger, which SetRequestProject hands to every
            // request, separate from whatever the base class builds from the same factory.
            _logger = loggerFactory.CreateLogger<RealNameService>();
        }

        /// <summary>
        /// Sends each corp of each project as a participant and returns true only if every reply
        /// processed was successful; a missing or failed reply ends the push of that project's
        /// remaining corps.
        /// </summary>
        public override async Task<bool> PushProjectAsync(IEnumerable<PushProjectRequest> pushProjectRequests, AuthInfo auth)
        {
            bool result = true;
            foreach (PushProjectRequest project in pushProjectRequests)
            {
                foreach (ProjectCorp corp in project.Corps)
                {
                    ParticipantsRequest request = new ParticipantsRequest
                    {
                        IV = auth.AppKey,
                        RequestObject = new Participants
                        {
                            Name = corp.Name,
                            ProjectId = auth.OrgOutId,
                            CompanyNature = (await GetItemAsync(corp.CorpType, auth))?.Id,
                            SocialcreditNumber = corp.SocialCreditCode
                        }
                    };
                    SetRequestProject(request, auth);
                    ParticipantsResponse response;
                    using (HttpClient client = _clientFactory.CreateClient(ProviderName))
                    {
                        response = await client.ExecuteAsync<ParticipantsResponse>(request, JsonSettings);
                    }

                    // A null reply writes no result and counts as failure.
                    if (response.HasVal())
                    {
                        // OutId is only overwritten on success with a non-empty id, so a failure
                        // keeps any id from an earlier push.
                        if (response.IsSuccessful && response.ParticipantsId.HasVal())
                        {
                            corp.OutId = response.ParticipantsId;
                        }
                        await SyncWriteResult(new UpstreamResult
                        {
                            Code = response.Error.ToString(),
                            Message = response.Message,
                            IsSuccessful = response.IsSuccessful,
                            ProviderName = ProviderName
                        }, corp);
                        // The &= keeps result false once any corp has failed.
                        result &= response.IsSuccessful;
                    }
                    else
                    {
                        result = false;
                    }
                    if (!result)
                    {
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Pushes every person, creating or refreshing each distinct team once per call before its
        /// members, and stops at the first person whose push fails.
        /// </summary>
        public override async Task<bool> PushPersonnelAsync(IEnumerable<PushPersonnelRequest> request, AuthInfo auth)
        {
            bool result = true;
            ConcurrentDictionary<long, string> teams = new ConcurrentDictionary<long, string>();
            // Sorting by team id groups the members of one team together; the dictionary below
            // makes sure each team id is pushed only once in this call.
            foreach (PushPersonnelRequest item in request.OrderBy(i => i.Team.Id))
            {
                // The id cached for the first member of a team is copied onto every later member
                // with the same team id, even when that team push returned no new id.
                item.Team.OutId = teams.GetOrAdd(item.Team.Id, (teamId) => PushTeamAsync(item, auth).GetAwaiter().GetResult());
                // IdentityType 1 is sent as staff; any other value is sent as labour.
                if (item.IdentityType == 1)
                {
                    result &= await PushStaffAsync(item, auth);
                }
                else
                {
                    result &= await PushLabourAsync(item, auth);
                }
                if (!result) break;
            }
            return result;
        }

        /// <summary>
        /// Sends one attendance record. Unlike the other pushes, a result is written only when the
        /// reply is successful; a failed or missing reply just returns false.
        /// </summary>
        public override async Task<bool> PushAttendAsync(AttendanceItem item, AuthInfo auth)
        {
            AttendanceRequest request = new AttendanceRequest
            {
                IV = auth.AppKey,
                RequestObject = new Attendance
                {
                    ProjectId = auth.OrgOutId,
                    PersonnelId = item.ProjectPersonnelOutId,
                    PersonnelType = (item.IdentityType == 1 ? 2 : 0).ToString(),
                    Sn = item.Sn,
                    Image = await GetFileBase64StringByUrl(item.FileName.ImageAbsoluteUri(), default, 100),
                    Time = item.Time
                }
            };
            SetRequestProject(request, auth);
            AttendanceResponse response;
            using (HttpClient client = _clientFactory.CreateClient(ProviderName))
            {
                response = await client.ExecuteAsync<AttendanceResponse>(request, JsonSettings);
            }
            if (response.HasVal() && response.IsSuccessful)
            {
                await SyncWriteResult(new UpstreamResult
                {
                    Code = response.Error.ToString(),
                    Message = response.Message,
                    IsSuccessful = response.IsSuccessful,
                    ProviderName = ProviderName
                }, item);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates or updates the team under the person's corp and returns the team's upstream id
        /// for the caller to cache.
        /// </summary>
        private async Task<string> PushTeamAsync(PushPersonnelRequest item, AuthInfo auth)
        {
            TeamRequest request = new TeamRequest
            {
                IV = auth.AppKey,
                RequestObject = new Team
                {
                    Name = item.Team.Name,
                    ParticipantsId = item.CorpOutId,
                    ProjectId = auth.OrgOutId,
                    TeamWorkerType = item.PositionName
                }
            };
            SetRequestProject(request, auth);
            TeamResponse response;
            using (HttpClient client = _clientFactory.CreateClient(ProviderName))
            {
                response = await client.ExecuteAsync<TeamResponse>(request, JsonSettings);
            }
            if (response.HasVal())
            {
                if (response.IsSuccessful && response.TeamId.HasVal())
                {
                    item.Team.OutId = response.TeamId;
                }
                await SyncWriteResult(new UpstreamResult
                {
                    Code = response.Error.ToString(),
                    Message = response.Message,
                    IsSuccessful = response.IsSuccessful,
                    ProviderName = ProviderName
                }, item.Team);
            }
            // A failed or unanswered push keeps the team's existing id, which the caller caches for the team.
            return item.Team.OutId;
        }

        /// <summary>
        /// Sends a labour (worker) record with identity details and up to four images, and returns
        /// whether the upstream accepted it.
        /// </summary>
        private async Task<bool> PushLabourAsync(PushPersonnelRequest item, AuthInfo auth)
        {
            LabourRequest request = new LabourRequest
            {
                IV = auth.AppKey,
            };

            string head = string.Empty;
            string avatar = string.Empty;
            string idBack = string.Empty;
            string idFront = string.Empty;

            if (item.Mugshot.HasVal())
            {
                // The mugshot and the ID card photo are scaled to 100x100 and later stand in for
                // each other when one is missing.
                head = await GetFileBase64StringByUrl(item.Mugshot.ImageAbsoluteUri(), new Size(100, 100));
            }

            // Photograph may hold several paths separated by commas or semicolons; only the first
            // is used.
            if (item.IDCard.HasVal() && (item.IDCard.Photograph?.Split(',', ';')[0]).HasVal())
            {
                avatar = await GetFileBase64StringByUrl(item.IDCard.Photograph?.Split(',', ';')[0].ImageAbsoluteUri(), new Size(100, 100));
            }

            // The first ID copy goes to IDCardFile and the last to IDCardFileBack, both scaled to
            // 300x300 at JPEG quality 98; a single copy fills both fields with the same image.
            if (item.IDCard.HasVal() && item.IDCard.IDCopies.HasVal())
            {
                string copy = item.IDCard.IDCopies.FirstOrDefault();
                if (copy.HasVal())
                {
                    idBack = await GetFileBase64StringByUrl(copy.ImageAbsoluteUri(), new Size(300, 300), 98);
                }
                copy = item.IDCard.IDCopies.LastOrDefault();
                if (copy.HasVal())
                {
                    idFront = await GetFileBase64StringByUrl(copy.ImageAbsoluteUri(), new Size(300, 300), 98);
                }
            }

            request.RequestObject = new Labour
            {
                ProjectId = auth.OrgOutId,
                WorkerTypeName = item.PositionName,
                Cellphone = item.PhoneNum,
                ParticipantsId = item.CorpOutId,
                TeamId = item.Team?.OutId,
                IDCard = item.IDCard?.IDNum,
                Name = item.IDCard?.Name,
                Gender = (item.IDCard?.Gender == Gender.女) ? "女" : "男",
                Nation = item.IDCard?.Nation.GetText(),
                Birthday = item.IDCard?.Birth.ToString("yyyy-MM-dd"),
                Address = item.IDCard?.Address,
                Issuing = item.IDCard?.Authority,
                DateStart = item.IDCard?.DurationOfValidity?.Split('-')[0].Replace(".", @"-"),
                DateEnd = item.IDCard?.DurationOfValidity?.Split('-').ElementAtOrDefault(1)?.Replace(".", @"-"),
                HeadFile = head.HasVal() ? head : avatar,
                AvatarFile = avatar.HasVal() ? avatar : head,
                IDCardFile = idBack,
                IDCardFileBack = idFront,
                OutStatus = (item.Status == 2) ? 0 : 1
            };
            LabourResponse response = null;
            SetRequestProject(request, auth);
            using (HttpClient client = _clientFactory.CreateClient(ProviderName))
            {
                response = await client.ExecuteAsync<LabourResponse>(request, JsonSettings);
            }
            if (response.HasVal())
            {
                if (response.IsSuccessful && response.LabourId.HasVal())
                {
                    // OutId is kept unless the reply is successful and carries a non-empty id.
                    item.OutId = response.LabourId;
                }
                await SyncWriteResult(new UpstreamResult
                {
                    Code = response.Error.ToString(),
                    Message = response.Message,
                    IsSuccessful = response.IsSuccessful,
                    ProviderName = ProviderName
                }, item);
                return response.IsSuccessful;
            }
            return false;
        }

        /// <summary>
        /// Same flow as PushLabourAsync, but sent as a staff record: PositionName goes to Role, the
        /// name goes to RealName, and there is no separate avatar field, so the ID photo is used
        /// only when no mugshot was fetched.
        /// </summary>
        private async Task<bool> PushStaffAsync(PushPersonnelRequest item, AuthInfo auth)
        {
            StaffRequest request = new StaffRequest
            {
                IV = auth.AppKey,
            };

            string head = string.Empty;
            string avatar = string.Empty;
            string idBack = string.Empty;
            string idFront = string.Empty;

            if (item.Mugshot.HasVal())
            {
                head = await GetFileBase64StringByUrl(item.Mugshot.ImageAbsoluteUri(), new Size(100, 100));
            }

            if (item.IDCard.HasVal() && (item.IDCard.Photograph?.Split(',', ';')[0]).HasVal())
            {
                avatar = await GetFileBase64StringByUrl(item.IDCard.Photograph?.Split(',', ';')[0].ImageAbsoluteUri(), new Size(100, 100));
            }

            if (item.IDCard.HasVal() && item.IDCard.IDCopies.HasVal())
            {
                string copy = item.IDCard.IDCopies.FirstOrDefault();
                if (copy.HasVal())
                {
                    idBack = await GetFileBase64StringByUrl(copy.ImageAbsoluteUri(), new Size(300, 300), 98);
                }
                copy = item.IDCard.IDCopies.LastOrDefault();
                if (copy.HasVal())
                {
                    idFront = await GetFileBase64StringByUrl(copy.ImageAbsoluteUri(), new Size(300, 300), 98);
                }
            }

            request.RequestObject = new Staff
            {
                ProjectId = auth.OrgOutId,
                Role = item.PositionName,
                Cellphone = item.PhoneNum,
                ParticipantsId = item.CorpOutId,
                TeamId = item.Team?.OutId,
                IDCard = item.IDCard?.IDNum,
                RealName = item.IDCard?.Name,
                Gender = (item.IDCard?.Gender == Gender.女) ? "女" : "男",
                Nation = item.IDCard?.Nation.GetText(),
                Birthday = item.IDCard?.Birth.ToString("yyyy-MM-dd"),
                Address = item.IDCard?.Address,
                Issuing = item.IDCard?.Authority,
                DateStart = item.IDCard?.DurationOfValidity?.Split('-')[0].Replace(".", @"-"),
                DateEnd = item.IDCard?.DurationOfValidity?.Split('-').ElementAtOrDefault(1)?.Replace(".", @"-"),
                HeadFile = head.HasVal() ? head : avatar,
                IDCardFile = idBack,
                IDCardFileBack = idFront,
                OutStatus = (item.Status == 2) ? 0 : 1
            };
            StaffResponse response = null;
            SetRequestProject(request, auth);
            using (HttpClient client = _clientFactory.CreateClient(ProviderName))
            {
                response = await client.ExecuteAsync<StaffResponse>(request, JsonSettings);
            }
            if (response.HasVal())
            {
                if (response.IsSuccessful && response.StaffId.HasVal())
                {
                    item.OutId = response.StaffId;
                }
                await SyncWriteResult(new UpstreamResult
                {
                    Code = response.Error.ToString(),
                    Message = response.Message,
                    IsSuccessful = response.IsSuccessful,
                    ProviderName = ProviderName
                }, item);
                return response.IsSuccessful;
            }
            return false;
        }

        /// <summary>
        /// Maps a local corp type code to an upstream category name, then looks that name up. Codes
        /// 1 to 11 each have a fixed name; any other code, including 0, uses the default name set
        /// before the switch.
        /// </summary>
        private Task<ParticipantsTypeItem> GetItemAsync(long corpType, AuthInfo auth)
        {
            string name = @"其他";
            switch (corpType)
            {
                case 1:
                    name = @"专业分包";
                    break;
                case 2:
                    name = @"设备分包";
                    break;
                case 3:
                    name = @"材料分包";
                    break;
                case 4:
                    name = @"后勤服务";
                    break;
                case 5:
                    name = @"特殊设备";
                    break;
                case 6:
                    name = @"劳务分包";
                    break;
                case 7:
                    name = @"监理";
                    break;
                case 8:
                    name = @"建设单位";
                    break;
                case 9:
                    name = @"总承包单位";
                    break;
                case 10:
                    name = @"勘察";
                    break;
                case 11:
                    name = @"设计单位";
                    break;
                default:
                    break;
            }
            return GetItemAsync(name, auth);
        }

        /// <summary>
        /// Looks up a participant category by name, ignoring case, in a per-project list cached
        /// under the org's out id. A cache miss or a name absent from the cached list triggers a
        /// fresh fetch of the whole list, which replaces the cache only when the reply is
        /// successful and non-empty. The result is null if the name is still not found.
        /// </summary>
        private async Task<ParticipantsTypeItem> GetItemAsync(string name, AuthInfo auth)
        {
            ParticipantsTypeItem result = null;
            string cacheKey = $"Upstream_CynoBex_ GetItem{auth.OrgOutId}";
            IEnumerable<ParticipantsTypeItem> items = await _cache.RetrieveAsync<IEnumerable<ParticipantsTypeItem>>(cacheKey);
            if (items.HasVal())
            {
                result = items.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            if (result is null)
            {
                GetParticipantsTypesRequest request = new GetParticipantsTypesRequest();
                SetRequestProject(request, auth);
                // ProjectId is set on the request itself here, rather than inside a RequestObject
                // as in the push requests.
                request.ProjectId = auth.OrgOutId;
                ParticipantsTypeResponse response;
                using (HttpClient client = _clientFactory.CreateClient(ProviderName))
                {
                    response = await client.ExecuteAsync<ParticipantsTypeResponse>(request, JsonSettings);
                }
                if (response.HasVal() && response.IsSuccessful && response.Items.HasVal())
                {
                    items = response.Items;
                    await _cache.StoreAsync(cacheKey, items);
                    result = items.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
                }
            }
            return result;
        }

        /// <summary>
        /// Every request must pass through here before it is executed; it supplies the endpoint,
        /// the logger and the service provider that ExecuteAsync relies on.
        /// </summary>
        private void SetRequestProject(RequestBase request, AuthInfo auth)
        {
            // auth.EndPoint must be an absolute URI; the Uri constructor throws on a relative or
            // malformed value.
            request.EndPointBaseUri = new Uri(auth.EndPoint);
            request.Logger = _logger;
            request.Service = _service;
        }

        /// <summary>
        /// Downloads the file at url and returns it as base64, or null when the download fails.
        /// When a size is given, the image is zoomed to it and re-encoded as JPEG at the given
        /// quality; without a size the downloaded bytes are encoded unchanged.
        /// </summary>
        private async Task<string> GetFileBase64StringByUrl(string url, Size? size = default, int quality = 100)
        {
            byte[] bytes = null;
            if (!size.HasValue)
            {
                // Size.Empty marks "no resize" for the check after the download.
                size = Size.Empty;
            }
            using (HttpClient client = _clientFactory.CreateClient(ProviderName))
            {
                using (HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    try
                    {
                        using (HttpResponseMessage httpResponseMessage = await client.SendAsync(httpRequestMessage))
                        {
                            // A non-success status throws here and is handled by the catch below
                            // like any network error, so the caller gets null.
                            httpResponseMessage.EnsureSuccessStatusCode();
                            bytes = await httpResponseMessage.Content.ReadAsByteArrayAsync();
                        }
                    }
                    catch (Exception)
                    {
                        bytes = null;
                    }
                }
            }
            // Resizing is skipped for an empty body and when no size was requested.
            if (bytes.HasVal() && 0 < bytes.Length && !size.Value.Equals(Size.Empty))
            {
                using (Image img = bytes.Zoom(size.Value))
                {
                    bytes = img.ToBytes(ImageFormat.Jpeg, quality);
                }
            }
            // Callers treat a null or empty result as "no image": PushLabourAsync and
            // PushStaffAsync then fall back to the other photo or leave the field empty.
            return bytes.HasVal() ? Convert.ToBase64String(bytes) : null;
        }
    }
}
