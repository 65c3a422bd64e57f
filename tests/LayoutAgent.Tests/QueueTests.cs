using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MiroZa.Tests
{
    /// <summary>Orders the designer had not finished when the app closed, and orders taken off the queue.</summary>
    public class QueueTests
    {
        static Job OnDisk(DateTime day, string status)
        {
            string id = day.ToString("MMdd") + "-" + new Random().Next(100000, 999999);
            var j = new Job { Id = id, Status = status, Dir = Path.Combine(Agent.Root, "jobs", id),
                Order = new Dictionary<string, object> { { "garment", "Kimono" } } };
            Directory.CreateDirectory(j.Dir);
            j.Save();
            return j;
        }

        [Fact]
        public void AtStartTodaysUnfinishedOrdersAreDesignedAgainAndOlderOnesWait()
        {
            var today = OnDisk(DateTime.Now, "designing");
            var old = OnDisk(DateTime.Now.AddDays(-3), "queued");
            var lines = new List<string>();
            Action<string> add = s => { lock (lines) lines.Add(s); };
            Agent.LogLine += add;
            try
            {
                TestHome.Restart();
                // Only the process's first start resumes (it starts the designer); do it here too.
                Priv.Call(typeof(Agent), "ResumeInterrupted");
                lock (lines)
                {
                    Assert.Contains(lines, l => l.Contains("#" + today.Id + " was interrupted when the app closed - designing it again."));
                    Assert.Contains(lines, l => l.Contains("#" + old.Id + " is from an earlier day"));
                }
                Assert.Equal("waiting_owner", Job.Load(old.Dir).Status);
            }
            finally { Agent.LogLine -= add; }
        }

        [Fact]
        public void RemoveFromQueueTakesAQueuedOrderOff()
        {
            TestHome.Restart();                 // the designer runs: the next start loads jobs without resuming them
            var j = OnDisk(DateTime.Now, "queued");
            TestHome.Restart();
            Assert.True(Agent.RemoveFromQueue(j.Id));
            Assert.Equal("waiting_owner", Job.Load(j.Dir).Status);
            Assert.False(Agent.RemoveFromQueue(j.Id));   // no longer queued
        }
    }
}
