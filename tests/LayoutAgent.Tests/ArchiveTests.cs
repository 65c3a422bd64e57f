/*
 * Tests how finished orders leave the agent's jobs folder and how runs are backed up. MoveFinished
 * moves approved and rejected jobs into an archive folder. BackupRun copies a job's preview and
 * layout into time-named sets under backups. MakeJob builds a job folder on disk with a preview, a
 * layout run image and the job.json written by Save, and a restart makes the agent load those
 * jobs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MiroZa.Tests
{
    public class ArchiveTests
    {
        /// <summary>
        /// Each file's content includes the id, so a copy found in the archive can be matched back
        /// to its job.
        /// </summary>
        static Job MakeJob(string id, string status)
        {
            var j = new Job { Id = id, Status = status, Dir = Path.Combine(Agent.Root, "jobs", id) };
            Directory.CreateDirectory(Path.Combine(j.Dir, "layout"));
            File.WriteAllText(Path.Combine(j.Dir, "preview.png"), "png " + id);
            File.WriteAllText(Path.Combine(j.Dir, "layout", "run1_front.png"), "run " + id);
            j.Save();
            return j;
        }

        [Fact]
        public void MoveFinishedMovesOnlyFinishedOrders()
        {
            // Month-day plus a random six-digit number keeps these ids apart from jobs that other
            // tests or runs left in the same root.
            string stamp = DateTime.Now.ToString("MMdd") + "-" + new Random().Next(100000, 999999);
            MakeJob("A" + stamp, "approved"); MakeJob("R" + stamp, "rejected"); MakeJob("Q" + stamp, "waiting_owner");
            MakeJob("D" + stamp, "approved");
            string dest = TestHome.NewDir("archive");
            // A folder already at the destination for D makes MoveFinished leave that job where it
            // is and say so, rather than write over it.
            Directory.CreateDirectory(Path.Combine(dest, "jobs", "D" + stamp));   // already there
            TestHome.Restart();                                                  // loads the jobs from disk

            var said = new System.Collections.Generic.List<string>();
            int moved; long freed;
            // said gathers the messages MoveFinished reports; the moved and freed counts are not
            // checked here.
            Agent.MoveFinished(dest, said.Add, out moved, out freed);

            foreach (var id in new[] { "A" + stamp, "R" + stamp })
            {
                Assert.False(Directory.Exists(Path.Combine(Agent.Root, "jobs", id)));
                Assert.Equal("run " + id, File.ReadAllText(Path.Combine(dest, "jobs", id, "layout", "run1_front.png")));
                Assert.True(File.Exists(Path.Combine(dest, "jobs", id, "job.json")));
            }
            Assert.True(Directory.Exists(Path.Combine(Agent.Root, "jobs", "Q" + stamp)));
            Assert.True(Directory.Exists(Path.Combine(Agent.Root, "jobs", "D" + stamp)));
            Assert.Contains(said, s => s.Contains("D" + stamp) && s.Contains("left alone"));
            // A move also records the destination as the archive root.
            Assert.Equal(dest, Agent.ArchiveRoot);
            // A moved job is no longer among the finished jobs listed here.
            Assert.DoesNotContain(Agent.FinishedHere(), j => j.Id == "A" + stamp);
        }

        [Fact]
        public void BackupRunKeepsTheNewestThreeSets()
        {
            var j = MakeJob("B" + Guid.NewGuid().ToString("N").Substring(0, 6), "preview");
            File.WriteAllText(Path.Combine(j.Dir, "layout", "layers.json"), "{}");
            string first = null, last = null;
            // Four backups against a limit of three: the first set must be the one removed.
            for (int i = 0; i < 4; i++)
            {
                last = Agent.BackupRun(j);
                if (first == null) first = last;
                Thread.Sleep(1100);   // one set a second: the folder name is the time
            }
            Assert.True(File.Exists(Path.Combine(last, "preview.png")));
            Assert.True(File.Exists(Path.Combine(last, "layout", "run1_front.png")));
            Assert.True(File.Exists(Path.Combine(last, "layout", "layers.json")));
            Assert.Equal(3, Directory.GetDirectories(Path.Combine(j.Dir, "backups")).Length);
            Assert.False(Directory.Exists(first));
            File.Delete(Path.Combine(j.Dir, "preview.png")); Directory.Delete(j.LayoutDir, true);
            // With both preview.png and the layout folder gone, BackupRun makes no set and returns
            // null.
            Assert.Null(Agent.BackupRun(j));    // nothing worth keeping
        }
    }
}
