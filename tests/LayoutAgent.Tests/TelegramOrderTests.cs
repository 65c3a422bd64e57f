using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CorelAiLayout;
using Microsoft.Win32;
using StandIns;
using Xunit;

namespace MiroZa.Tests
{
    /// <summary>The Telegram order bot, run by Agent.Start() against the Bot API stand-in.</summary>
    public class TelegramOrderTests
    {
        const string Token = "4242:stand-in";
        static TelegramStandIn tg;
        static long nextChat = 5000000 + new Random().Next(100000) * 100;
        readonly long owner;

        // Every test: the agent (re)started on the stand-in's bot, listening, with a fresh owner chat linked.
        public TelegramOrderTests()
        {
            if (tg == null) tg = new TelegramStandIn(Token);
            using (var k = Registry.CurrentUser.CreateSubKey("Software\\RushLayoutDesk\\Agent")) k.SetValue("tgApi", tg.Url);
            if (Agent.TelegramToken != Token) Agent.TelegramToken = Token;
            int polls = tg.Polls;
            TestHome.Restart();
            TestHome.WaitFor(() => tg.Polls > polls);      // the new poll is in: no earlier poller takes updates now
            owner = NewChat();
            Do(owner, () => tg.Text(owner, "Olivia", "/owner " + Agent.TelegramPairCode), "You are now the owner");
        }

        static long NewChat() { return ++nextChat; }

        static string Picture(string name, string content)
        {
            string f = Path.Combine(TestHome.NewDir("tg"), name);
            File.WriteAllText(f, content + Guid.NewGuid());
            return f;
        }

        /// <summary>Does one thing in a chat and waits for the bot's new message containing expect.</summary>
        static TelegramStandIn.Said Do(long chat, Action act, string expect)
        {
            int n = tg.Sent(chat).Count;
            act();
            TelegramStandIn.Said said = null;
            TestHome.WaitFor(() => (said = tg.Sent(chat).Skip(n).LastOrDefault(s => s.Text.Contains(expect))) != null);
            return said;
        }

        /// <summary>Presses the newest button with this data in the chat; returns the query id.</summary>
        static string Press(long chat, string data)
        {
            return tg.Press(chat, tg.Sent(chat).Last(s => s.Buttons.Any(b => b[1] == data)).Id, data);
        }

        static void Press(long chat, string data, string expect) { Do(chat, () => Press(chat, data), expect); }

        static Job JobOf(TelegramStandIn.Said sent)
        {
            string id = System.Text.RegularExpressions.Regex.Match(sent.Text, @"#(\S+)").Groups[1].Value;
            return Job.Load(Path.Combine(Agent.Root, "jobs", id));
        }

        static void WaitNewSecond()
        {
            // Job ids are MMdd-HHmmss: a second order within the same second would take the first one's id.
            TestHome.WaitFor(() => !Agent.Jobs().Any(j => j.Id == DateTime.Now.ToString("MMdd-HHmmss")));
        }

        /// <summary>The whole checklist in a new client chat: Polo, Photoshop, design with caption, team Eagles,
        /// one logo on 6 Center back, one detail. Returns the job the order made.</summary>
        static Job Order(long client, out string design, out string logo)
        {
            design = Picture("design.jpg", "design"); logo = Picture("logo.png", "logo");
            string d = design, l = logo;
            Do(client, () => tg.Text(client, "Ben", "/start"), "What design can we make");
            Press(client, "g:1", "Which program");
            Press(client, "app:photoshop", "image of the design");
            Do(client, () => tg.Photo(client, "Ben", d, "blue and gold please"), "team name");
            Do(client, () => tg.Text(client, "Ben", "Eagles"), "Send the first logo");
            Do(client, () => tg.Photo(client, "Ben", l), "Where should this logo go");
            Press(client, "spot:5:2", "Logo 1 → 6 Center back");
            Press(client, "logos:done", "other details");
            Do(client, () => tg.Text(client, "Ben", "numbers in white"), "Other details");
            WaitNewSecond();
            return JobOf(Do(client, () => Press(client, "det:done"), "sent ✅"));
        }

        [Fact]
        public void PairingLinksOnlyTheRightCode()
        {
            long chat = NewChat();
            string code = Agent.TelegramPairCode;
            for (int i = 1; i <= 5; i++)
            {
                Do(chat, () => tg.Text(chat, "Mallory", "/owner 12345"), "Wrong code");
                Assert.Equal("Olivia", Agent.TelegramOwnerName);
                if (i == 4) Assert.Equal(code, Agent.TelegramPairCode);
            }
            string fresh = Agent.TelegramPairCode;                // five wrong codes made a new one
            Assert.NotEqual(code, fresh);
            Do(chat, () => tg.Text(chat, "Mallory", "/owner " + fresh), "You are now the owner");
            Assert.Equal("Mallory", Agent.TelegramOwnerName);
            Assert.True(Agent.TelegramLinked);
            Assert.NotEqual(fresh, Agent.TelegramPairCode);       // a used code links no other chat
        }

        [Fact]
        public void ChecklistOrderReachesTheOwner()
        {
            long client = NewChat();
            string design, logo;
            var job = Order(client, out design, out logo);

            Assert.Equal("waiting_owner", job.Status);
            Assert.Equal(File.ReadAllText(design), File.ReadAllText(job.Mockup));
            Assert.Equal(".jpg", Path.GetExtension(job.Mockup));
            var o = job.Order;
            Assert.Equal("Polo", Json.Str(o, "garment"));
            Assert.Equal("photoshop", Json.Str(o, "app"));
            Assert.Equal("Eagles", Json.Str(o, "team_name"));
            Assert.Equal("blue and gold please; numbers in white", Json.Str(o, "instructions"));
            Assert.Equal("back-center", Json.Str(Json.Arr(Json.Get(o, "logos"))[0], "spot"));
            var l = job.Logos.Single();                          // cleaned, or the original when cleaning made nothing
            Assert.Equal("back-center", Json.Str(l, "spot"));
            Assert.StartsWith(job.Dir, Json.Str(l, "file"));
            Assert.Equal(File.ReadAllText(logo), File.ReadAllText(Path.Combine(job.Dir, "logo-1-original.jpg")));

            var said = tg.Sent(client).Select(s => s.Text).ToList();
            Assert.Contains(said, s => s.Contains("Here is your order") && s.Contains("Eagles") && s.Contains("Center back") && s.Contains("Polo"));
            var ask = tg.Sent(owner).Single(s => s.Text.StartsWith("🆕 New order #" + job.Id));
            Assert.Contains("numbers in white", ask.Text);
            Assert.Equal(File.ReadAllText(design), File.ReadAllText(ask.Photo));
            Assert.Equal(new[] { "own:yes:" + job.Id, "own:no:" + job.Id }, ask.Buttons.Select(b => b[1]));
        }

        [Fact]
        public void AllDoneBeforeADesignPictureAsksForItAndMakesNoJob()
        {
            long client = NewChat();
            string design, logo;
            Order(client, out design, out logo);
            int jobs = Agent.Jobs().Count;
            // The earlier "That's all" (under "Lastly sir...") still stands, on a fresh draft with no picture.
            Do(client, () => Press(client, "det:done"), "upload an image of the design");
            Assert.Equal(jobs, Agent.Jobs().Count);
            Assert.Equal(1, tg.Sent(client).Count(s => s.Text.StartsWith("Order #")));
        }

        [Fact]
        public void OwnerNoRejectsAndTellsTheClient()
        {
            long client = NewChat();
            string design, logo;
            var job = Order(client, out design, out logo);
            string cb = null;
            Do(client, () => cb = Press(owner, "own:no:" + job.Id), "can't take order #" + job.Id);
            TestHome.WaitFor(() => tg.AnswerTo(cb) != null);
            Assert.Equal("Declined", tg.AnswerTo(cb));
            Assert.Equal("rejected", Job.Load(job.Dir).Status);
            Assert.Empty(tg.Sent(owner).Single(s => s.Text.StartsWith("🆕 New order #" + job.Id)).Buttons);
        }

        [Fact]
        public void OwnerYesQueuesAndTellsTheClient()
        {
            long client = NewChat();
            string design, logo;
            var job = Order(client, out design, out logo);
            Do(client, () => Press(owner, "own:yes:" + job.Id), "#" + job.Id + " is accepted");
            // queued; the design thread then takes it (and fails here, with no CorelDRAW)
            Assert.Contains(Job.Load(job.Dir).Status, new[] { "queued", "designing", "failed" });
        }

        [Fact]
        public void OwnerButtonsFromAnotherChatOnlyGetAnswered()
        {
            long client = NewChat();
            string design, logo;
            var job = Order(client, out design, out logo);
            long next = NewChat();                                // the shop links another chat as the owner
            Do(next, () => tg.Text(next, "Nina", "/owner " + Agent.TelegramPairCode), "You are now the owner");
            string cb = Press(owner, "own:yes:" + job.Id);        // the old owner's [Yes]
            TestHome.WaitFor(() => tg.AnswerTo(cb) != null);
            System.Threading.Thread.Sleep(300);
            Assert.Equal("waiting_owner", Job.Load(job.Dir).Status);
            Assert.NotEmpty(tg.Sent(owner).Single(s => s.Text.StartsWith("🆕 New order #" + job.Id)).Buttons);
            Assert.DoesNotContain(tg.Sent(client), s => s.Text.Contains("accepted"));
        }

        [Fact]
        public void ChecklistTakesTypedGarmentDocumentPictureAndTypedSpot()
        {
            long client = NewChat();
            string design = Picture("design.png", "design"), logo = Picture("logo.jpg", "logo");
            Do(client, () => tg.Text(client, "Cy", "/start"), "What design can we make");
            Press(client, "g:other", "What garment is it");
            Do(client, () => tg.Text(client, "Cy", "Hoodie"), "Which program");
            Press(client, "app:corel", "image of the design");
            Do(client, () => tg.Document(client, "Cy", design), "team name");
            Press(client, "team:none", "Send the first logo");
            Do(client, () => tg.Photo(client, "Cy", logo), "Where should this logo go");
            Do(client, () => tg.Text(client, "Cy", "number 2 please"), "Logo 1 → 2 Right chest");
            Press(client, "logos:done", "other details");
            WaitNewSecond();
            var job = JobOf(Do(client, () => Press(client, "det:done"), "sent ✅"));

            Assert.Equal("Hoodie", Json.Str(job.Order, "garment"));
            Assert.Equal("corel", Json.Str(job.Order, "app"));
            Assert.Equal("", Json.Str(job.Order, "team_name"));
            Assert.Equal(".png", Path.GetExtension(job.Mockup));
            Assert.Equal(File.ReadAllText(design), File.ReadAllText(job.Mockup));
            Assert.Equal("front-right-chest", Json.Str(job.Logos.Single(), "spot"));
        }

        [Fact]
        public void ADraftIsReadBackAfterTheAppRestarts()
        {
            string dir = TestHome.NewDir("draft"), pic = Picture("design.jpg", "design");
            var c = SalesChat.Load(dir, 42);
            c.Step = "logos"; c.Garment = "Polo"; c.App = "corel"; c.Team = "Eagles"; c.MockupImage = 1; c.PendingLogo = 2;
            c.Images.Add(new Dictionary<string, object> { { "path", pic }, { "url", "" } });
            c.Logos.Add(new Dictionary<string, object> { { "image", 1 }, { "spot", "front-center" } });
            c.Details.Add("numbers in white");
            c.Write();
            var back = SalesChat.Load(dir, 42);
            Assert.Equal(("logos", 2, pic, ""), (back.Step, back.PendingLogo, back.ImagePath(1), back.ImagePath(2)));
            Assert.Equal(Json.Write(c.BuildOrder()), Json.Write(back.BuildOrder()));
        }
    }
}
