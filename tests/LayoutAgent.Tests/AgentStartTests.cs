/*
 * Checks that the agent starts with an empty Telegram token. It is running, its design thread
 * takes the queued spot-guide job, web orders log as off, and Telegram orders are never logged as
 * on.
 */
using System.Collections.Generic;
using Xunit;

namespace MiroZa.Tests
{
    public class AgentStartTests
    {
        [Fact]
        public void StartsWithNoTokenAndNoSalesKey()
        {
            var lines = new List<string>();
            // LogLine may fire from the agent's own threads, so every add and read locks the list.
            System.Action<string> add = s => { lock (lines) lines.Add(s); };
            Agent.LogLine += add;
            try
            {
                // Stopping first means Restart starts a fresh agent that reads the empty token.
                Agent.Stop();
                Agent.TelegramToken = "";
                TestHome.Restart();
                Assert.True(Agent.Running);
                // The design thread is alive: it takes the spot-guide job that every start queues.
                TestHome.WaitFor(() => { lock (lines) return lines.Exists(l => l.Contains("Spot guide")); });
                lock (lines)
                {
                    Assert.Contains(lines, l => l.Contains("Web orders off"));
                    Assert.DoesNotContain(lines, l => l.Contains("Telegram orders on"));
                }
            }
            finally { Agent.LogLine -= add; }
        }
    }
}
