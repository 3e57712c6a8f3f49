// Stand-in for the CynoBex real-name platform, which can't be had here: a small web app that keeps
// everything in memory. Each call is a POST of JSON with IV (the app key) and the call's own data;
// the answer has Error (0 is success), Message and the new id. Each request body is logged.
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
        /// What the platform keeps, by "kind/id".
        /// </summary>
        private static readonly ConcurrentDictionary<string, JsonNode> Records = new ConcurrentDictionary<string, JsonNode>();

        public static void Main(string[] args)
        {
            WebApplication app = WebApplication.CreateBuilder(args).Build();
            string appKey = app.Configuration["AppKey"];

            app.MapPost("/participants/types", async (HttpRequest request) =>
            {
                await ReadAsync(request, app.Logger);
                JsonArray items = new JsonArray();
                for (int index = 0; index < TypeNames.Length; index++)
                {
                    items.Add(new JsonObject { ["Id"] = $"type-{index + 1}", ["Name"] = TypeNames[index] });
                }
                JsonObject answer = Answer(0, "ok");
                answer["Items"] = items;
                return answer;
            });
            // kind, the name of the answer's id, the field that names the owner, the owner's kinds
            (string, string, string, string[])[] calls =
            {
                ("participants", "ParticipantsId", null, null),
                ("team", "TeamId", "ParticipantsId", new[] { "participants" }),
                ("labour", "LabourId", "TeamId", new[] { "team" }),
                ("staff", "StaffId", "TeamId", new[] { "team" }),
                ("attendance", null, "PersonnelId", new[] { "labour", "staff" })
            };
            foreach ((string kind, string idName, string ownerField, string[] ownerKinds) in calls)
            {
                app.MapPost($"/{kind}", async (HttpRequest request) =>
                {
                    JsonNode body = await ReadAsync(request, app.Logger);
                    JsonNode record = body?["RequestObject"];
                    string refusal = (string)body?["IV"] != appKey ? "wrong app key" : string.IsNullOrEmpty((string)record?["ProjectId"]) ? "no ProjectId" : null;
                    if (refusal is null && ownerField != null)
                    {
                        string owner = (string)record[ownerField];
                        if (!Array.Exists(ownerKinds, ownerKind => Records.ContainsKey($"{ownerKind}/{owner}")))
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
                });
            }
            app.Run();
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
