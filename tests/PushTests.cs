using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace VelraTro.Security.Tests
{
    public class PushTests
    {
        /// <summary>
        /// Defaults hold two photograph names, and OutIds as they stand before a push: the team
        /// "team-0", the company "participants-2".
        /// </summary>
        private static object Member(string name, int identityType, string mugshot = "head.jpg", string photograph = "card.jpg;old.jpg", string validity = "2015.06.01-2035.06.01")
        {
            return new
            {
                Team = new { Id = 7, Name = "钢筋班", OutId = "team-0" },
                IdentityType = identityType,
                CorpOutId = "participants-2",
                PositionName = "钢筋工",
                Mugshot = mugshot,
                IDCard = new
                {
                    IDNum = "510100199001011234",
                    Name = name,
                    Gender = 2,
                    Nation = 3,
                    Birth = new DateTime(1990, 1, 1),
                    DurationOfValidity = validity,
                    Photograph = photograph,
                    IDCopies = new[] { "back.jpg", "front.jpg" }
                }
            };
        }

        private static object Project(params (string Name, string Code, long Type)[] corps)
        {
            // Only the fields the push reads; OutId is left for the push to fill.
            return new[] { new { Corps = corps.Select(corp => new { corp.Name, SocialCreditCode = corp.Code, CorpType = corp.Type }) } };
        }

        [Fact]
        public async Task ProjectPushSendsEachCompanyWithItsTypeAndWritesBackItsOutId()
        {
            using (BackEnd backEnd = new BackEnd())
            {
                // Requests run types 1, companies 2 and 3, hence the OutIds checked below.
                JObject answer = await backEnd.PostAsync("/project", Project(("华西建设", "CODE-A", 9), ("川劳务", "CODE-B", 6)));

                Assert.True((bool)answer["result"]);
                // Types are asked for once per push, not once per company.
                Assert.Single(backEnd.Platform.Sent("participants/types"), types => (string)types["ProjectId"] == "project-1");
                JObject[] sent = backEnd.Platform.Sent("participants").ToArray();
                // The fake lists 总承包单位 as type-9 and 劳务分包 as type-6, so corp types 9 and 6 must be
                // matched to those names.
                Assert.Equal(new[] { "华西建设|CODE-A|type-9", "川劳务|CODE-B|type-6" },
                    sent.Select(body => $"{body["RequestObject"]["Name"]}|{body["RequestObject"]["SocialcreditNumber"]}|{body["RequestObject"]["CompanyNature"]}"));
                Assert.All(sent, body => Assert.Equal("key-1|project-1", $"{body["IV"]}|{body["RequestObject"]["ProjectId"]}"));
                string[] outIds = answer["items"][0]["corps"].Select(corp => (string)corp["outId"]).ToArray();
                Assert.Equal(new[] { "participants-2", "participants-3" }, outIds);
                // One message per company, in the order sent.
                Assert.Equal(outIds, backEnd.Published.Messages.Select(message => (string)message.Content["Entity"]["OutId"]));
            }
        }

        [Fact]
        public async Task PersonnelPushSendsTheTeamOnceAndEachMemberToItsOwnCall()
        {
            using (BackEnd backEnd = new BackEnd())
            {
                // Requests run team 1, labour 2, staff 3, labour 4.
                JObject answer = await backEnd.PostAsync("/personnel", new[] { Member("张三", 2), Member("李四", 1), Member("王五", 2) });

                Assert.True((bool)answer["result"]);
                // Three members share one team, so it is sent once, under its company's OutId.
                Assert.Equal("participants-2", (string)Assert.Single(backEnd.Platform.Sent("team"))["RequestObject"]["ParticipantsId"]);
                Assert.Equal(new[] { "张三", "王五" }, backEnd.Platform.Sent("labour").Select(body => (string)body["RequestObject"]["Name"]));
                JObject staff = Assert.Single(backEnd.Platform.Sent("staff"));
                // Codes become names, dates lose their time, validity dots become dashes, and
                // TeamId is the new "team-1", not "team-0".
                Assert.Equal("李四|女|回族|1990-01-01|2015-06-01|2035-06-01|team-1", string.Join("|", new[] { "RealName", "Gender", "Nation", "Birthday", "DateStart", "DateEnd", "TeamId" }.Select(name => staff["RequestObject"][name])));
                // The fake serves a 64×48 PNG; the push must turn it into a 100×100 JPEG.
                using (Image head = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)backEnd.Platform.Sent("labour").First()["RequestObject"]["HeadFile"]))))
                {
                    Assert.Equal(ImageFormat.Jpeg, head.RawFormat);
                    Assert.Equal(new Size(100, 100), head.Size);
                }
                Assert.Equal(new[] { "labour-2", "staff-3", "labour-4" }, answer["items"].Select(item => (string)item["outId"]));
                // The team's result is published before the members'.
                Assert.Equal(new[] { "team-1", "labour-2", "staff-3", "labour-4" },
                    backEnd.Published.Messages.Select(message => (string)message.Content["Entity"]["OutId"]));
                // No mugshot, no photograph and a validity of "" or "长期" must still push.
                Assert.True((bool)(await backEnd.PostAsync("/personnel", new[] { Member("赵六", 2, null, null, ""), Member("钱七", 1, null, null, "长期") }))["result"]);
            }
        }

        [Fact]
        public async Task AttendancePushSendsTheTimeInTheConvertersFormatAndWritesBack()
        {
            using (BackEnd backEnd = new BackEnd())
            {
                // Time has no zone and a whole second, so the sent string can be checked exactly.
                JObject answer = await backEnd.PostAsync("/attendance", new { IdentityType = 2, ProjectPersonnelOutId = "labour-2", Sn = "GATE-01", FileName = "clock.jpg", Time = new DateTime(2026, 12, 13, 8, 30, 0) });

                Assert.True((bool)answer["result"]);
                JObject sent = (JObject)Assert.Single(backEnd.Platform.Sent("attendance"))["RequestObject"];
                // IdentityType 2 goes out as PersonnelType "0".
                Assert.Equal("2026-12-13 08:30:00|labour-2|GATE-01|0", $"{sent["Time"]}|{sent["PersonnelId"]}|{sent["Sn"]}|{sent["PersonnelType"]}");
                Assert.NotEmpty((string)sent["Image"]);
                (string name, JObject content) = Assert.Single(backEnd.Published.Messages);
                Assert.Equal("labour-2", (string)content["Entity"]["ProjectPersonnelOutId"]);
                Assert.True((bool)content["Result"]["IsSuccessful"]);
            }
        }

        [Fact]
        public async Task ARefusedOrUnansweredPushFailsStopsTheBatchAndIsWrittenBackOnlyWhereTheCodeDoes()
        {
            using (BackEnd backEnd = new BackEnd())
            {
                // Labour goes unanswered; the other three paths are refused.
                backEnd.Platform.Refused.UnionWith(new[] { "participants", "team", "attendance" });
                backEnd.Platform.Unanswered.Add("labour");

                JObject project = await backEnd.PostAsync("/project", Project(("甲", "CODE-A", 9), ("乙", "CODE-B", 6)));
                Assert.False((bool)project["result"]);
                // The second company is never sent once the first is refused.
                Assert.Single(backEnd.Platform.Sent("participants"));
                (string name, JObject content) = Assert.Single(backEnd.Published.Messages);
                // Code carries the platform's Error, 5.
                Assert.Equal("5|False", $"{content["Result"]["Code"]}|{content["Result"]["IsSuccessful"]}");
                // A refused company keeps a null OutId.
                Assert.Null((string)project["items"][0]["corps"][0]["outId"]);

                JObject personnel = await backEnd.PostAsync("/personnel", new[] { Member("张三", 2), Member("王五", 2) });
                Assert.False((bool)personnel["result"]);
                // The refused team leaves members under "team-0"; the unanswered first labourer
                // stops the second.
                Assert.Equal("team-0", Assert.Single(backEnd.Platform.Sent("labour"))["RequestObject"]["TeamId"]);
                // The personnel push adds one message to the project push's one.
                Assert.Equal(2, backEnd.Published.Messages.Count);

                JObject attendance = await backEnd.PostAsync("/attendance", new { IdentityType = 1, ProjectPersonnelOutId = "staff-3", FileName = "clock.jpg", Time = DateTime.Now });
                Assert.False((bool)attendance["result"]);
                // A refused clock-in publishes nothing.
                Assert.Equal(2, backEnd.Published.Messages.Count);
            }
        }

        [Fact]
        public async Task AMissingMugshotFallsBackToTheIdCardPhotograph()
        {
            using (BackEnd backEnd = new BackEnd())
            {
                // Both go without a mugshot and fall back to the photograph "card.jpg;old.jpg".
                await backEnd.PostAsync("/personnel", new[] { Member("张三", 2, null), Member("李四", 1, null) });

                JObject labour = (JObject)Assert.Single(backEnd.Platform.Sent("labour"))["RequestObject"];
                Assert.NotEmpty((string)labour["HeadFile"]);
                // A labourer's avatar is the same picture as the head.
                Assert.Equal(labour["HeadFile"], labour["AvatarFile"]);
                Assert.Equal(labour["HeadFile"], Assert.Single(backEnd.Platform.Sent("staff"))["RequestObject"]["HeadFile"]);
            }
        }
    }
}
