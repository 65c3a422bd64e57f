using System;
using System.Collections;
using System.IO;
using System.Reflection;
using CorelAiLayout;
using Microsoft.Win32;
using MiroZa;
using StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiroZa.Tests
{
    /// <summary>The tests share one HOME (test.sh makes it), so Agent.Root and the registry are theirs.</summary>
    static class TestHome
    {
        // Mono's registry (the Windows registry's stand-in here) files each open key under its name. When one thread
        // closes a key while another thread has the same key open, the other one's reads answer "not set" (and its
        // writes throw) until it opens the key again - so two of the agent's threads reading one setting at once
        // could lose it. Filed under the key objects themselves, every open key counts, as in Windows.
        static TestHome()
        {
            var handlers = typeof(RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler");
            var byKey = handlers?.GetField("key_to_handler", BindingFlags.NonPublic | BindingFlags.Static);
            if (byKey != null) lock (handlers) byKey.SetValue(null, new Hashtable((Hashtable)byKey.GetValue(null)));
        }

        public static string NewDir(string name)
        {
            string d = Path.Combine(Path.GetTempPath(), "la-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Starts the agent the way the window does (again, when it runs), so it reloads the
        /// jobs on disk and reads its settings afresh. The pattern folder is the tests' own.</summary>
        public static void Restart()
        {
            string patterns = Path.Combine(Agent.Root, "patterns");
            Directory.CreateDirectory(patterns);
            if (Agent.PatternDir != patterns) Agent.PatternDir = patterns;
            Agent.Stop();
            Assert.Null(Agent.Start());
        }

        static AccountStandIn accounts;

        /// <summary>The account server stand-in every test shares; the program's "server" setting points at it.</summary>
        public static AccountStandIn Accounts
        {
            get
            {
                if (accounts == null) accounts = new AccountStandIn();
                Settings.Set("server", accounts.Url);
                return accounts;
            }
        }

        /// <summary>Signs the program in to a new account on the stand-in; returns its e-mail.</summary>
        public static string SignIn()
        {
            string email = "shop-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@test.example";
            Accounts.AddUser(email, "pw " + email);
            Assert.Null(Account.SignIn(email, "pw " + email));
            return email;
        }

        public static void WaitFor(Func<bool> done, int ms = 15000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (!done()) { Assert.True(DateTime.Now < until, "timed out"); System.Threading.Thread.Sleep(50); }
        }
    }
}
