using System.Collections.Generic;
using System.IO;
using System.Linq;
using CorelAiLayout;
using Xunit;

namespace MiroZa.Tests
{
    public class JobStoreTests
    {
        [Fact]
        public void SavedJobLoadsBackTheSameOrder()
        {
            // 9007199254740993 is 2^53 + 1, which no double holds exactly, so this checks that the
            // chat id round-trips as a whole number. The quotes, Thai and emoji check escaping.
            var job = new Job { Id = "0101-101010", Status = "preview", Dir = TestHome.NewDir("job"), ClientName = "Ann \"A\" Lee",
                ClientChat = 9007199254740993, PreviewMsg = 77, App = "photoshop", Web = true, Details = "ทีมไทย 🏀" };
            job.Order = new Dictionary<string, object> { { "garment", "Polo" }, { "team_name", "ไทย ⚡" },
                { "size", new Dictionary<string, object> { { "w", 12.5 }, { "n", 3 } } }, { "revisions", new List<object> { "a", 2 } } };
            job.Logos.Add(new Dictionary<string, object> { { "file", "logo-1.png" }, { "spot", "back-center" } });
            job.Files["front"] = "run1_front.png";
            job.Save();

            var back = Job.Load(job.Dir);
            // Nested dictionaries and lists are compared through Json.Write, by content.
            Assert.Equal(Json.Write(job.Order), Json.Write(back.Order));
            Assert.Equal(Json.Write(job.Logos), Json.Write(back.Logos));
            Assert.Equal("run1_front.png", back.Files["front"]);
            Assert.Equal(9007199254740993, back.ClientChat);
            Assert.Equal(77, back.PreviewMsg);
            // App "photoshop" loads back as InPhotoshop.
            Assert.True(back.InPhotoshop && back.Web);
            Assert.Equal("Ann \"A\" Lee", back.ClientName);
            Assert.Equal("ทีมไทย 🏀", back.Details);
            Assert.Equal(12.5, Json.Dbl(Json.Get(back.Order, "size"), "w"));
            Assert.Equal(3, Json.Int(Json.Get(back.Order, "size"), "n"));
            Assert.Equal(2, Json.Arr(Json.Get(back.Order, "revisions")).Count);
        }

        [Fact]
        public void ReadersAnswerEmptyForMissingKeysAndOtherShapes()
        {
            // "a" is the string "1.5", yet Dbl reads it as 1.5; "s" holds an escaped quote.
            object o = Json.Parse("{\"a\":\"1.5\",\"b\":[1,{\"c\":true}],\"s\":\"x\\\"y\"}");
            Assert.Equal("", Json.Str(o, "nope"));
            Assert.Equal("", Json.Str(null, "a"));
            Assert.Equal(1.5, Json.Dbl(o, "a"));
            Assert.Empty(Json.Arr(Json.Get(o, "nope")));
            // Asking for an object where a string is gives an empty one, not an exception.
            Assert.Empty(Json.Obj(Json.Get(o, "s")));
            Assert.True(Json.Bool(Json.Arr(Json.Get(o, "b"))[1], "c"));
            Assert.Equal("x\"y", Json.Str(o, "s"));
            Assert.False(Json.Has(o, "nope"));
        }
    }
}
