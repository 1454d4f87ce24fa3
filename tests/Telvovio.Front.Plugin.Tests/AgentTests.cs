/*
 * Runs BackendClient's agent calls against a BackendStand. One test queues a command on the stand,
 * checks in twice, posts the command's result and reads back what the stand kept. The other uses a
 * wrong token and expects the refused calls to give null and false.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Telvovio.Front.Plugin.Backend;
using Xunit;

namespace Telvovio.Front.Plugin.Tests
{
    /// <summary>Job 16: the agent calls of BackendClient.</summary>
    public class AgentTests
    {
        [Fact]
        public void CheckinHandsOutQueuedCommandsOnceAndTheirResultsArePosted()
        {
            using (var backend = new BackendStand())
            {
                backend.Post("/stub/commands", new[] { new { type = "mirror.resync", payload = new { full = true } } });
                var client = new BackendClient(backend.Url, BackendStand.Token, null);
                var request = new AgentCheckinRequest { AgentVersion = "1.0.0", Pos = new AgentCashStatus { Status = AgentCashStatus.StatusOk } };

                var first = client.Checkin(request);
                var command = first.Commands.Single();
                Assert.Equal("mirror.resync", command.Type);
                Assert.Equal(60, first.Directives.CheckinIntervalSeconds);
                // A second checkin with the same request must bring no commands, so a queued
                // command is handed out once only.
                Assert.Empty(client.Checkin(request).Commands);

                Assert.True(client.PostCommandResult(command.Id, new AgentCommandResult { Outcome = AgentCommandResult.OutcomeOk, Payload = new JObject { ["rows"] = 3 } }));
                // The posted result is expected to be kept under the command's id, with the
                // payload's rows value of 3 nested as result.payload.rows.
                var result = backend.Kept("commandResults").Single();
                Assert.Equal(command.Id, (string)result["id"]);
                Assert.Equal(3, (int)result["result"]["payload"]["rows"]);
                Assert.Equal("OK", (string)backend.Kept("checkins").First()["pos"]["status"]);
            }
        }

        [Fact]
        public void ARefusedAgentCallGivesNullAndFalse()
        {
            using (var backend = new BackendStand())
            {
                var client = new BackendClient(backend.Url, "wrong", null);

                Assert.Null(client.Checkin(new AgentCheckinRequest()));
                Assert.False(client.PostCommandResult("c-1", new AgentCommandResult { Outcome = AgentCommandResult.OutcomeFailed }));
            }
        }
    }
}
