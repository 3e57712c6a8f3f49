// Stand-in for the CynoBex real-name platform, which can't be had here: a small web app that keeps
// everything in memory and speaks the wire format of the back end's requests. Each call is a POST of
// JSON with IV (the app key) and the call's own data; the answer has Error (0 is success), Message
// and the new id.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace CynoBex
{
    public class Program
    {
        /// <summary>
        /// The participant types, by the names that the back end maps its company types to.
        /// </summary>
        private static readonly string[] TypeNames =
        {
            "专业分包", "设备分包", "材料分包", "后勤服务", "特殊设备", "劳务分包", "监理", "建设单位", "总承包单位", "勘察", "设计单位", "其他"
        };

        /// <summary>
        /// What the platform keeps, by kind ("participants", "team", "labour", "staff",
        /// "attendance") and id.
        /// </summary>
        private static readonly ConcurrentDictionary<string, JsonNode> Records = new ConcurrentDictionary<string, JsonNode>();

        public static void Main(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            WebApplication app = builder.Build();
            string appKey = app.Configuration["AppKey"];

            app.MapPost("/participants/types", async (HttpRequest request, ILogger<Program> logger) =>
            {
                JsonNode body = await ReadAsync(request, logger);
                string refusal = Refusal(body, appKey, (string)body?["ProjectId"]);
                if (refusal != null)
                {
                    return Answer(1, refusal);
                }
                JsonArray items = new JsonArray();
                for (int index = 0; index < TypeNames.Length; index++)
                {
                    items.Add(new JsonObject { ["Id"] = $"type-{index + 1}", ["Name"] = TypeNames[index] });
                }
                JsonObject answer = Answer(0, "ok");
                answer["Items"] = items;
                return answer;
            });
            app.MapPost("/participants", (HttpRequest request, ILogger<Program> logger) => KeepAsync(request, logger, appKey, "participants", "ParticipantsId", null, null));
            app.MapPost("/team", (HttpRequest request, ILogger<Program> logger) => KeepAsync(request, logger, appKey, "team", "TeamId", "ParticipantsId", new[] { "participants" }));
            app.MapPost("/labour", (HttpRequest request, ILogger<Program> logger) => KeepAsync(request, logger, appKey, "labour", "LabourId", "TeamId", new[] { "team" }));
            app.MapPost("/staff", (HttpRequest request, ILogger<Program> logger) => KeepAsync(request, logger, appKey, "staff", "StaffId", "TeamId", new[] { "team" }));
            app.MapPost("/attendance", (HttpRequest request, ILogger<Program> logger) => KeepAsync(request, logger, appKey, "attendance", null, "PersonnelId", new[] { "labour", "staff" }));
            app.Run();
        }

        /// <summary>
        /// Keeps the request's object when its owner, named by ownerField, is one of the kinds
        /// given; answers the new id under idName.
        /// </summary>
        private static async Task<JsonObject> KeepAsync(HttpRequest request, ILogger logger, string appKey, string kind, string idName, string ownerField, string[] ownerKinds)
        {
            JsonNode body = await ReadAsync(request, logger);
            JsonNode record = body?["RequestObject"];
            string refusal = Refusal(body, appKey, (string)record?["ProjectId"]);
            if (refusal is null && ownerField != null)
            {
                string owner = (string)record[ownerField];
                if (owner is null || !Array.Exists(ownerKinds, ownerKind => Records.ContainsKey($"{ownerKind}/{owner}")))
                {
                    refusal = $"unknown {ownerField}: {owner}";
                }
            }
            if (refusal != null)
            {
                return Answer(1, refusal);
            }
            string id = Guid.NewGuid().ToString();
            Records[$"{kind}/{id}"] = record.DeepClone();
            JsonObject answer = Answer(0, "ok");
            if (idName != null)
            {
                answer[idName] = id;
            }
            return answer;
        }

        private static string Refusal(JsonNode body, string appKey, string projectId)
        {
            if ((string)body?["IV"] != appKey)
            {
                return "wrong app key";
            }
            return string.IsNullOrEmpty(projectId) ? "no ProjectId" : null;
        }

        private static async Task<JsonNode> ReadAsync(HttpRequest request, ILogger logger)
        {
            using (StreamReader reader = new StreamReader(request.Body))
            {
                string text = await reader.ReadToEndAsync();
                logger.LogInformation("{Path}: {Body}", request.Path, text);
                return JsonNode.Parse(text);
            }
        }

        private static JsonObject Answer(int error, string message)
        {
            return new JsonObject { ["Error"] = error, ["Message"] = message };
        }
    }
}
