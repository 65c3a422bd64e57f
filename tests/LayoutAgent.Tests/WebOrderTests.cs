/*
 * Drives the agent's web order handling end to end against a SalesStandIn server: new orders,
 * admin commands, client chat and decisions, the mail setting, and hand-offs to a person. The
 * Sales fixture is created once for the class and writes the server's URL and key into the
 * registry before any test runs. Each test's constructor subscribes to Agent.LogLine and then
 * restarts the agent, so its poller reads those settings. Tests place or change something on the
 * server, wait with TestHome.WaitFor until the server's statuses or acks show the agent's answer,
 * then check Agent.Jobs(), the job folder and the captured log lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CorelAiLayout;
using Microsoft.Win32;
using StandIns;
using Xunit;

namespace MiroZa.Tests
{
    /// <summary>Web customer orders, polled by Agent.Start() from the sales server stand-in.</summary>
    public class WebOrderTests : IClassFixture<WebOrderTests.Sales>, IDisposable
    {
        /// <summary>The stand-in the program's salesUrl/salesKey point at while these tests run.</summary>
        public class Sales : IDisposable
        {
            /// <summary>
            /// The registry key whose salesUrl and salesKey values carry the server's address and
            /// key for the agent.
            /// </summary>
            const string Key = @"Software\JECDLAYOUT\Agent";
            public readonly SalesStandIn Server = new SalesStandIn("agent-" + Guid.NewGuid().ToString("N"));

            public Sales()
            {
                using (var k = Registry.CurrentUser.CreateSubKey(Key)) { k.SetValue("salesUrl", Server.Url); k.SetValue("salesKey", Server.Key); }
            }

            // The web poller lives as long as the program. Once it has stopped and finished its last pass it
            // ends here with the key gone, so the next start is the program's first again (other tests start
            // with no sales key).
            public void Dispose()
            {
                // Stops the agent, waits, removes only salesKey, then ends the poller thread found
                // through reflection and sets webPoller back to null, matching the state before
                // any start.
                Agent.Stop();
                Thread.Sleep(5500);
                using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.DeleteValue("salesKey", false);
                var f = typeof(Agent).GetField("webPoller", BindingFlags.NonPublic | BindingFlags.Static);
                var poller = (Thread)f.GetValue(null);
                if (poller != null) { poller.Abort(); poller.Join(); f.SetValue(null, null); }
                // The server goes last, after the poller thread has been joined and can no longer
                // call it.
                Server.Dispose();
            }
        }

        readonly SalesStandIn sales;
        readonly List<string> lines = new List<string>();
        /// <summary>
        /// Kept in a field so Dispose unsubscribes the very delegate that was added.
        /// </summary>
        readonly Action<string> add;
        readonly string dir = TestHome.NewDir("web");

        public WebOrderTests(Sales fixture)
        {
            sales = fixture.Server;
            // LogLine is raised from the agent's threads, so adding to lines is locked, as is
            // counting in Logged.
            add = s => { lock (lines) lines.Add(s); };
            Agent.LogLine += add;
            // Restarting after subscribing means lines written while the agent reloads its jobs
            // are captured too.
            TestHome.Restart();
        }

        public void Dispose() { Agent.LogLine -= add; }

        int Logged(string text) { lock (lines) return lines.Count(l => l.Contains(text)); }

        string Pic(string name)
        {
            string f = Path.Combine(dir, name);
            // The content ends in a fresh GUID, so each picture's bytes differ and byte
            // comparisons can tell which file landed where.
            File.WriteAllText(f, name + Guid.NewGuid());
            return f;
        }

        /// <summary>
        /// Builds one logo or mark entry; box is added only when numbers are given, e.g.
        /// Item(sponsor, "spot", "back-center", 1, 2, 3) gives a three-number box.
        /// </summary>
        static Dictionary<string, object> Item(string file, string key, object value, params int[] box)
        {
            var d = new Dictionary<string, object> { { "file", file }, { key, value } };
            if (box.Length > 0) d["box"] = box;
            return d;
        }

        /// <summary>A plain order, brought down by the agent and waiting for the owner.</summary>
        string Order()
        {
            string id = sales.PlaceOrder(new Dictionary<string, object> {
                { "name", "Leo Park" }, { "email", "leo@test.example" }, { "garment", "Jersey" }, { "mode", "custom" }, { "mockup", Pic("mockup.png") } });
            // The order counts as brought down only once the server has seen waiting_owner from
            // the agent.
            TestHome.WaitFor(() => sales.Statuses(id).Contains("waiting_owner"));
            return id;
        }

        /// <summary>
        /// Single throws on zero or several matches, so every lookup also checks that the id made
        /// exactly one job.
        /// </summary>
        static Job JobOf(string id) { return Agent.Jobs().Single(j => j.Id == id); }

        [Fact]
        public void AWebOrderBecomesOneJobWithItsFieldsAndFiles()
        {
            string mock = Pic("design.jpg"), crest = Pic("crest.png"), sponsor = Pic("sponsor.png"), mark = Pic("mark.png");
            string id = sales.PlaceOrder(new Dictionary<string, object> {
                { "name", "Mia Cruz" }, { "phone", "0917 555 0101" }, { "garment", "Basketball Jersey" }, { "app", "illustrator" },
                { "asIs", true }, { "team", "Hawks" }, { "layer", "sleeves" }, { "details", new[] { "navy collar" } }, { "mockup", mock },
                { "logos", new[] { Item(crest, "spot", "front-left-chest", 10, 20, 30, 40), Item(sponsor, "spot", "back-center", 1, 2, 3) } },
                { "marks", new[] { Item(mark, "text", "a bigger number") } } });
            TestHome.WaitFor(() => sales.Statuses(id).Contains("waiting_owner"));

            var job = JobOf(id);
            Assert.True(job.Web);
            // With no email given, the client name is the name and the phone joined by " · ",
            // followed by "(web)".
            Assert.Equal("Mia Cruz · 0917 555 0101 (web)", job.ClientName);       // no email: the phone
            var o = job.Order;
            Assert.Equal("Basketball Jersey", Json.Str(o, "garment"));
            Assert.Equal("Hawks", Json.Str(o, "team_name"));
            Assert.Equal("asis", Json.Str(o, "mode"));                             // no mode: the asIs flag
            Assert.Equal("yes", Json.Str(o, "as_is"));
            Assert.Equal("illustrator", Json.Str(o, "app"));
            Assert.Equal("sleeves", Json.Str(o, "layer_parts"));
            // The details come first, then "; ", then each mark's text tagged with its picture
            // number.
            Assert.Equal("navy collar; On the design (marked picture 1): a bigger number", Json.Str(o, "instructions"));
            // The two logos get image numbers 1 and 2, in the order they were sent.
            Assert.Equal(new object[] { 1, 2 }, Json.Arr(Json.Get(o, "logos")).Cast<object>().Select(l => Json.Get(l, "image")));
            Assert.Equal(File.ReadAllBytes(mock), File.ReadAllBytes(job.Mockup));
            Assert.Equal(".jpg", Path.GetExtension(job.Mockup));
            Assert.Equal(new[] { "front-left-chest", "back-center" }, job.Logos.Select(l => Json.Str(l, "spot")));
            Assert.Equal(new[] { 10, 20, 30, 40 }, Json.Arr(Json.Get(job.Logos[0], "box")).Cast<object>().Select(Convert.ToInt32));
            Assert.False(Json.Has(job.Logos[1], "box"));                           // a box needs four numbers
            // The second logo is saved as logo-2-original with its own .png extension, the mark as
            // mark-1.png.
            Assert.Equal(File.ReadAllBytes(sponsor), File.ReadAllBytes(Path.Combine(job.Dir, "logo-2-original.png")));
            Assert.Equal(File.ReadAllBytes(mark), File.ReadAllBytes(Path.Combine(job.Dir, "mark-1.png")));

            // Listed again as new (the agent's answer was lost): answered again, but no second job is made.
            sales.Relist(id);
            // Two waiting_owner statuses show the relisted order was answered twice, yet only one
            // "new order" line was logged.
            TestHome.WaitFor(() => sales.Statuses(id).Count(s => s == "waiting_owner") == 2);
            Assert.Equal(1, Logged("new order #" + id));
        }

        [Fact]
        public void AdminDeclineAndApproveReachTheOwnersDecision()
        {
            string declined = Order(), approved = Order();
            // Command returns an id that Result uses to read the agent's reply to that command;
            // both commands are pending at once.
            string no = sales.Command(declined, "no"), yes = sales.Command(approved, "yes");
            TestHome.WaitFor(() => sales.Result(declined, no) != null && sales.Result(approved, yes) != null);
            Assert.Equal("Declined", sales.Result(declined, no));
            Assert.Equal("Sent to the designer", sales.Result(approved, yes));
            TestHome.WaitFor(() => sales.Statuses(declined).Contains("rejected") && sales.Statuses(approved).Contains("queued"));
            Assert.Equal("rejected", JobOf(declined).Status);
            // The approved order's first two statuses must be waiting_owner and then queued, in
            // that order.
            Assert.Equal(new[] { "waiting_owner", "queued" }, sales.Statuses(approved).Take(2));
        }

        [Fact]
        public void AClientChatLineIsHandledOnce()
        {
            string id = Order();
            sales.ClientSays(id, "Can the collar be navy?");
            // Each ack labelled chat marks one pass over the chat line; the counts 1, 2 and 3
            // follow the original, the relist and the new line.
            TestHome.WaitFor(() => sales.Acks(id).Count(a => a == "chat") == 1);
            sales.Relist(id);                                   // the same line listed again: acked, not told again
            TestHome.WaitFor(() => sales.Acks(id).Count(a => a == "chat") == 2);
            Assert.Equal(1, Logged(id + " client message: Can the collar be navy?"));
            sales.ClientSays(id, "Can the collar be navy?");   // the same words written again are a new line
            TestHome.WaitFor(() => sales.Acks(id).Count(a => a == "chat") == 3);
            Assert.Equal(2, Logged(id + " client message: Can the collar be navy?"));
        }

        [Fact]
        public void TheMailSettingIsPushedOnceAndAServerWithoutTheSwitchCountsAsDone()
        {
            // Waiting for the first push first keeps its call out of the counts taken below.
            TestHome.WaitFor(() => Agent.MailSettingSent);   // the first poll's push is over
            Agent.MailApproved = false;
            TestHome.WaitFor(() => sales.MailApproved == false);
            TestHome.WaitFor(() => Logged("email after approval is OFF") > 0);
            // With MailSwitch off the server has no email switch; the finally block turns it back
            // on for the other tests sharing the fixture.
            sales.MailSwitch = false;
            try
            {
                int calls = sales.SettingsCalls;
                Agent.MailApproved = true;
                TestHome.WaitFor(() => Logged("has no email switch") > 0);
                int polls = sales.Polls;
                // Two more polls give the agent time to retry; the settings call count must still
                // have grown by exactly one and the server's value stays false.
                TestHome.WaitFor(() => sales.Polls >= polls + 2);
                Assert.Equal(calls + 1, sales.SettingsCalls);
                Assert.Equal(false, sales.MailApproved);
            }
            finally { sales.MailSwitch = true; }
        }

        [Fact]
        public void TheClientsApprovalSendsTheFinalFileOnce()
        {
            string id = Order();
            var job = JobOf(id);
            // Random bytes make the design unique, so the final received can only have come from
            // this job.Cdr.
            byte[] design = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(job.Cdr, design);
            string request = Path.Combine(job.Dir, "fix-request.txt");
            File.WriteAllText(request, "make it red");
            sales.ClientDecides(id, "approve");
            TestHome.WaitFor(() => sales.Acks(id).Contains("decision"));
            string ext; int times;
            // Final returns the bytes received and reports the file extension and how many times a
            // final was sent.
            Assert.Equal(design, sales.Final(id, out ext, out times));
            Assert.Equal("cdr", ext);
            Assert.Equal("approved", job.Status);
            Assert.False(File.Exists(request));       // leftover requests go once the final is out

            sales.Relist(id);                                   // the approval listed again: acked, not sent again
            TestHome.WaitFor(() => sales.Acks(id).Count(a => a == "decision") == 2);
            sales.Final(id, out ext, out times);
            Assert.Equal(1, times);
        }

        [Fact]
        public void AChangeAfterTheApprovalSendsTheChangedFileAtTheNextApproval()
        {
            // Uses DesignJobTests helpers for a garment with FRONT and BACK pattern pieces and a
            // mockup, so the agent can build a real design and preview.
            DesignJobTests.UseStandIns();
            string garment = DesignJobTests.Garment();
            DesignJobTests.Pattern(garment, ("FRONT", 1, 6, 4, 5), ("BACK", 6, 6, 4, 5));
            string id = sales.PlaceOrder(new Dictionary<string, object> {
                { "name", "Leo Park" }, { "email", "leo@test.example" }, { "garment", garment }, { "mode", "custom" }, { "mockup", DesignJobTests.Mockup() } });
            TestHome.WaitFor(() => sales.Statuses(id).Contains("waiting_owner"));
            var job = JobOf(id);
            // The owner's yes is given through Agent.Decide directly, not through a server
            // command.
            Assert.Equal("Sent to the designer", Agent.Decide(id, "yes"));
            // Waits up to 60 seconds for the first preview line or a failed status.
            TestHome.WaitFor(() => Logged("#" + id + " preview sent") == 1 || job.Status == "failed", 60000);
            byte[] first = File.ReadAllBytes(job.Cdr);
            string ext; int times;

            sales.ClientDecides(id, "approve");
            TestHome.WaitFor(() => sales.Acks(id).Count(a => a == "decision") == 1);
            Assert.Equal(first, sales.Final(id, out ext, out times));
            // A change request after approval makes the agent build a new design; the second
            // preview line marks it done, and the file must differ from the first.
            sales.ClientDecides(id, "change", "make it lighter");
            TestHome.WaitFor(() => Logged("#" + id + " preview sent") == 2 || job.Status == "failed", 60000);
            byte[] changed = File.ReadAllBytes(job.Cdr);
            Assert.NotEqual(first, changed);
            sales.ClientDecides(id, "approve");
            TestHome.WaitFor(() => sales.Acks(id).Count(a => a == "decision") == 3);
            // The second approval sends the changed file, and Final now reports two sends.
            Assert.Equal(changed, sales.Final(id, out ext, out times));
            Assert.Equal(2, times);
        }

        [Fact]
        public void APersonGetsJobCdrAndTheArtistsFileBecomesJobCdr()
        {
            string id = Order();
            var job = JobOf(id);
            byte[] ours = Guid.NewGuid().ToByteArray(), theirs = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(job.Cdr, ours);
            // Asking for a person makes the agent upload job.Cdr as it is and set the job to
            // human_edit.
            sales.AskPerson(id, "move the crest up");
            TestHome.WaitFor(() => sales.Acks(id).Contains("human"));
            Assert.Equal(ours, sales.Cdr(id));
            Assert.Equal("human_edit", job.Status);

            string file = Path.Combine(dir, "artist.cdr");
            File.WriteAllBytes(file, theirs);
            // The artist's file replaces job.Cdr; the previous file is kept as exactly one
            // job-before-artist-*.cdr, and the job goes to client_review.
            sales.ArtistSends(id, "Jo", file);
            TestHome.WaitFor(() => sales.Acks(id).Contains("artist"));
            Assert.Equal(theirs, File.ReadAllBytes(job.Cdr));
            Assert.Equal(ours, File.ReadAllBytes(Directory.GetFiles(job.Dir, "job-before-artist-*.cdr").Single()));
            Assert.Equal("client_review", job.Status);
        }
    }
}
