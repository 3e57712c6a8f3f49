using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using VelraTro.Security.Upstream.CynoBex.Model;

namespace VelraTro.Security.Upstream.CynoBex.Request
{
    /// <summary>
    /// A call to the platform; only IV and the request's own data go into the JSON.
    /// </summary>
    public abstract class RequestBase
    {
        [JsonIgnore]
        public Uri EndPointBaseUri { get; set; }

        [JsonIgnore]
        public ILogger Logger { get; set; }

        [JsonIgnore]
        public IServiceProvider Service { get; set; }

        /// <summary>
        /// The path of the call, under EndPointBaseUri.
        /// </summary>
        [JsonIgnore]
        public abstract string Path { get; }

        public string IV { get; set; }
    }

    public abstract class RequestBase<T> : RequestBase
    {
        public T RequestObject { get; set; }
    }

    public class ParticipantsRequest : RequestBase<Participants>
    {
        public override string Path => "participants";
    }

    public class TeamRequest : RequestBase<Team>
    {
        public override string Path => "team";
    }

    public class LabourRequest : RequestBase<Labour>
    {
        public override string Path => "labour";
    }

    public class StaffRequest : RequestBase<Staff>
    {
        public override string Path => "staff";
    }

    public class AttendanceRequest : RequestBase<Attendance>
    {
        public override string Path => "attendance";
    }

    /// <summary>
    /// Asks for the participant types of a project.
    /// </summary>
    public class GetParticipantsTypesRequest : RequestBase
    {
        public override string Path => "participants/types";

        public string ProjectId { get; set; }
    }

    public static class HttpClientExtensions
    {
        /// <summary>
        /// Posts the request as JSON and reads the answer; null when the platform cannot be reached
        /// or does not answer with JSON.
        /// </summary>
        public static async Task<T> ExecuteAsync<T>(this HttpClient client, RequestBase request, JsonSerializerSettings settings)
            where T : class
        {
            Uri uri = new Uri(request.EndPointBaseUri, request.Path);
            try
            {
                using (StringContent content = new StringContent(JsonConvert.SerializeObject(request, settings), Encoding.UTF8, "application/json"))
                {
                    using (HttpResponseMessage response = await client.PostAsync(uri, content))
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        request.Logger?.LogInformation("POST {Uri}: {Status} {Body}", uri, (int)response.StatusCode, body);
                        return JsonConvert.DeserializeObject<T>(body, settings);
                    }
                }
            }
            catch (Exception exception) when (exception is HttpRequestException || exception is JsonException || exception is TaskCanceledException)
            {
                request.Logger?.LogWarning(exception, "POST {Uri}: no answer", uri);
                return null;
            }
        }
    }
}
