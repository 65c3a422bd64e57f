using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using CorelAiLayout;
using Xunit;

namespace MiroZa.Tests
{
    /// <summary>Phone orders relayed by the account server (the stand-in) to the running agent.</summary>
    public class PhoneOrderTests
    {
        readonly string email, dir = TestHome.NewDir("phone");

        public PhoneOrderTests()
        {
            email = TestHome.SignIn();
            TestHome.Restart();
        }

        string Queue(string mockup, params string[] logoAndSpot)
        {
            var logos = new List<object>();
            for (int i = 0; i < logoAndSpot.Length; i += 2)
                logos.Add(new Dictionary<string, object> { { "file", Picture(logoAndSpot[i]) }, { "spot", logoAndSpot[i + 1] } });
            return TestHome.Accounts.QueueOrder(email, new Dictionary<string, object> {
                { "client", "Ann Lee" }, { "garment", "Jersey" }, { "app", "corel" }, { "mode", "custom" }, { "team", "Tigers" },
                { "layer", "all" }, { "parts", "body" }, { "details", new[] { "navy collar" } },
                { "mockup", Picture(mockup) }, { "logos", logos } });
        }

        string Picture(string name)
        {
            string file = Path.Combine(dir, name);
            using (var b = new Bitmap(8, 6)) { b.SetPixel(1, 2, Color.Red); b.Save(file, name.EndsWith(".jpg") ? ImageFormat.Jpeg : ImageFormat.Png); }
            return file;
        }

        static List<Job> JobsOf(string id) { return Agent.Jobs().Where(j => Json.Str(j.Order, "rush_id") == id).ToList(); }

        [Fact]
        public void APhoneOrderBecomesOneDeskJob()
        {
            // The designer is at work on another order, so this one waits in the queue.
            var busy = new ManualResetEventSlim();
            ((BlockingCollection<Action>)Priv.Field(typeof(Agent), "designQueue")).Add(() => busy.Wait(30000));
            string id;
            try
            {
                id = Queue("mockup.png", "logo-1.png", "front-left-chest", "crest.jpg", "back-center");
                TestHome.WaitFor(() => TestHome.Accounts.Statuses(id).Contains("queued"), 20000);
            }
            finally { busy.Set(); }
            Assert.Equal(new[] { "taken", "queued" }, TestHome.Accounts.Statuses(id).Take(2));
            var job = Assert.Single(JobsOf(id));
            Assert.Equal("Ann Lee (phone)", job.ClientName);
            Assert.Equal("custom", Json.Str(job.Order, "mode"));
            Assert.Equal("Tigers", Json.Str(job.Order, "team_name"));
            Assert.Equal("body", Json.Str(job.Order, "parts"));
            Assert.Equal("with", Json.Str(job.Order, "layer"));
            Assert.Equal("all", Json.Str(job.Order, "layer_parts"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "mockup.png")), File.ReadAllBytes(job.Mockup));
            Assert.Equal(new[] { "front-left-chest", "back-center" }, job.Logos.Select(l => Json.Str(l, "spot")));
            Assert.All(job.Logos, l => Assert.True(File.Exists(Json.Str(l, "file"))));

            // Listed again (the relay did not keep "taken"): the agent answers again but makes no second job.
            TestHome.Accounts.Relist(id);
            TestHome.WaitFor(() => TestHome.Accounts.Statuses(id).Count(s => s == "taken") == 2, 20000);
            Assert.Single(JobsOf(id));
        }

        [Fact]
        public void TwoOrdersTakenInOnePollBecomeTwoJobs()
        {
            string first = Queue("mockup.png"), second = Queue("mockup.png");
            TestHome.WaitFor(() => TestHome.Accounts.Statuses(first).Contains("taken") && TestHome.Accounts.Statuses(second).Contains("taken"), 20000);
            Job a = Assert.Single(JobsOf(first)), b = Assert.Single(JobsOf(second));
            Assert.NotEqual(a.Id, b.Id);
            Assert.NotEqual(a.Dir, b.Dir);
        }

        [Fact]
        public void AFileNameOutsideTheRuleMakesNoJob()
        {
            var lines = new List<string>();
            System.Action<string> add = s => { lock (lines) lines.Add(s); };
            Agent.LogLine += add;
            try
            {
                string id = Queue("mockup.png", "Logo 1.PNG", "front-left-chest");
                TestHome.WaitFor(() => { lock (lines) return lines.Exists(l => l.Contains(id) && l.Contains("bad file name")); }, 20000);
                Assert.Empty(JobsOf(id));
                Assert.Empty(TestHome.Accounts.Statuses(id));
            }
            finally { Agent.LogLine -= add; }
        }
    }
}
