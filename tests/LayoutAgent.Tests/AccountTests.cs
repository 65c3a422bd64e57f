/*
 * Tests for Account sign-in, sync and sign-out against the TestHome account server, and for how
 * Account.Request turns a server's error reply into a message. Each test signs in, either directly
 * or through TestHome.SignIn, and then checks Account's static state (SignedIn, Email, Credits,
 * Token) and the token Settings keeps. Account reads the shared "server" setting on every call.
 * Tests that point it elsewhere therefore set it back to TestHome.Accounts.Url in a finally block,
 * so later tests reach the real server again.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CorelAiLayout;
using Xunit;

namespace MiroZa.Tests
{
    public class AccountTests
    {
        [Fact]
        public void SignInGetsTheAccountAndKeepsTheToken()
        {
            // A random eight-hex-digit part gives each run its own address, so the account and
            // credits added below are not shared with another test or an earlier run.
            string email = "keep-" + System.Guid.NewGuid().ToString("N").Substring(0, 8) + "@test.example";
            TestHome.Accounts.AddUser(email, "right");
            TestHome.Accounts.AddCredits(email, 45);
            // SignIn answers null on success and an error text otherwise, as the next test checks.
            Assert.Null(Account.SignIn(email, "right"));
            Assert.True(Account.SignedIn);
            Assert.Equal(email, Account.Email);
            Assert.Equal(45, Account.Credits);
            // The token is also kept in Settings: what LoadToken reads back must equal the token
            // in memory.
            Assert.Equal(Account.Token, Settings.LoadToken());
        }

        [Fact]
        public void AWrongPasswordOrNoServerLeavesTheUserSignedOut()
        {
            string email = TestHome.SignIn();
            Assert.Equal("Wrong email or password.", Account.SignIn(email, "wrong"));
            Assert.False(Account.SignedIn);
            // The port was freed just before use and has no listener, so the connection fails and
            // SignIn reports an unreachable server rather than a wrong password.
            Settings.Set("server", "http://127.0.0.1:" + FreePort());
            try
            {
                Assert.StartsWith("Could not reach", Account.SignIn(email, "pw " + email));
                Assert.False(Account.SignedIn);
            }
            finally { Settings.Set("server", TestHome.Accounts.Url); }
        }

        [Fact]
        public void SyncFollowsTheServerAndSignOutForgetsTheToken()
        {
            string email = TestHome.SignIn();
            Assert.Equal(0, Account.Credits);
            TestHome.Accounts.AddCredits(email, 30);
            Assert.True(Account.Sync());
            Assert.Equal(30, Account.Credits);
            // Dropping the token on the server makes the next Sync return false, while the user
            // stays signed in until SignOut.
            TestHome.Accounts.Forget(Account.Token);
            Assert.False(Account.Sync());
            Account.SignOut();
            Assert.False(Account.SignedIn);
            // After SignOut the stored token is the empty string.
            Assert.Equal("", Settings.LoadToken());
        }

        /// <summary>The server's error reaches the user whatever shape it comes in; status -1 answers nothing.</summary>
        [Theory]
        [InlineData(400, "{\"error\":\"Email is required.\"}", "Email is required.")]
        [InlineData(402, "{\"error\":{\"message\":\"Not enough credits.\"}}", "Not enough credits.")]
        [InlineData(502, "<html>Bad gateway</html>", "The server answered 502.")]
        [InlineData(-1, "", "Could not reach")]
        public void RequestReadsTheServersError(int status, string body, string message)
        {
            // A bare loopback listener on a free port plays the server. It reads the request head
            // byte by byte up to the blank line, writes a status line, Content-Length and body,
            // then closes.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var answer = Task.Run(() =>
            {
                using (var c = server.AcceptTcpClient())
                {
                    var s = c.GetStream();
                    var head = new StringBuilder();
                    while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
                    // Status -1 closes the connection with no answer at all, which Request must
                    // report as unreachable.
                    if (status < 0) return;
                    byte[] data = Encoding.UTF8.GetBytes("HTTP/1.1 " + status + " X\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body)
                        + "\r\nConnection: close\r\n\r\n" + body);
                    s.Write(data, 0, data.Length);
                }
            });
            Settings.Set("server", "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port);
            try
            {
                var r = Account.Request("GET", "/api/user/sync", null);
                // Request reports status 0 when nothing came back, hence Max(status, 0): the -1
                // case expects 0, and 502 expects 502.
                Assert.Equal(System.Math.Max(status, 0), r.Status);
                Assert.StartsWith(message, r.Message);
                // Waiting on the server task lets an exception thrown inside it reach the test.
                answer.Wait();
            }
            finally { server.Stop(); Settings.Set("server", TestHome.Accounts.Url); }
        }

        /// <summary>
        /// Binding port 0 makes the system pick an unused port, which is then released and left
        /// with no listener.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
