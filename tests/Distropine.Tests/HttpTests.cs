/*
 * Drives a running node over its HTTP service as a client does. Each test starts a node with
 * StartWithCa on its own port, sets up data through the console shell, then POSTs XML commands
 * wrapped in <request> and reads the JSON answers. Slow operations such as login, registration and
 * lookup are started by one request, then polled with a short form of the same element until
 * inProgress turns false or the answer shows the awaited state. Disposing the run kills the
 * process and deletes its folder.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Distropine.Tests
{
    public class HttpTests
    {
        /// <summary>
        /// Posts the credentials, then polls with a bare &lt;login/&gt; until the login is no
        /// longer in progress; that last answer carries isOk, userIdentity or the error text.
        /// </summary>
        private static JObject Login(int port, string nickname, string pwd)
        {
            ProgramRun.Request(port, "<login><credentials nickname=\"" + nickname + "\" pwd=\"" + pwd + "\"/></login>");
            return ProgramRun.PollUntilDone(port, "<login/>");
        }

        [Fact]
        public void LookupAnswersTheCommentsAndTheDomainTree()
        {
            using (var run = ProgramRun.StartWithCa(6300))
            {
                // The shell sets up the data: one instance is added, a login is typed, two
                // comments are stored under example.com and i 1 is typed; the requests below then
                // go to port 6301, not 6300.
                run.AddInstances(1);
                run.Command("l2/lin ca secret");
                run.StoreComment("www.example.com/page1", "Seen over HTTP");
                run.StoreComment("blog.example.com/post", "Elsewhere");
                run.Command("i 1");
                // Repeats l2/lht until the table links example.com to blog.example.com, so both
                // stored threads are in the domain tree before the first lookup.
                run.Until("l2/lht", table => table.Contains("'example.com'->'blog.example.com'"));

                // The slash inside the url attribute is sent as %2F.
                const string lookup = "<lookup url=\"www.example.com%2Fpage1\"/>";
                // The first lookup only starts the search; isOk true means it was accepted, and
                // the polling below collects the result.
                Assert.True((bool)ProgramRun.Request(6301, lookup)["isOk"]);
                var answer = ProgramRun.PollUntilDone(6301, lookup);
                // Single fails unless exactly one comment comes back, so the comment stored under
                // blog.example.com must not be mixed into page1's answer.
                var comment = answer["inner"]["comments"].Single();
                Assert.Equal("Seen over HTTP", (string)comment["body"]);
                Assert.Equal("ca", (string)comment["nickname"]);
                var root = answer["inner"]["rootDirRef"];
                Assert.Equal("www.example.com", (string)root["showurl"]);
                // The tree rooted at the looked-up domain lists page1 as a THREAD child and
                // blog.example.com as a domain child whose own children stay empty until it is
                // expanded.
                Assert.Contains(root["children"], c => (string)c["showurl"] == "/page1" && (string)c["type"] == "THREAD");
                var blog = root["children"].Single(c => (string)c["showurl"] == "blog.example.com");
                Assert.Empty(blog["children"]);

                // A <more/> child asks for further comments on the same URL and must be accepted.
                Assert.True((bool)ProgramRun.Request(6301, "<lookup url=\"www.example.com%2Fpage1\"><more/></lookup>")["isOk"]);
                ProgramRun.Request(6301, "<lookup url=\"www.example.com%2Fpage1\"><expand_domain url=\"blog.example.com\"/></lookup>");
                // An expanded domain is looked up on its own; its node in the tree tells its progress.
                ProgramRun.PollUntil(6301, lookup, polled => polled["inner"]["rootDirRef"]["children"]
                    .Single(c => (string)c["showurl"] == "blog.example.com")["children"].Any(c => (string)c["showurl"] == "/post"));
            }
        }

        [Fact]
        public void StorePublishesACommentOnlyWhenLoggedIn()
        {
            using (var run = ProgramRun.StartWithCa(6310))
            {
                // Storing needs a signed-in user, so the login is polled to its end first.
                Login(6310, "ca", "secret");
                // A line break and a character sent as UTF-8 arrive as they were sent.
                var stored = ProgramRun.Request(6310, "<store url=\"www.example.com%2Fpage2\">Body\n%u0161%20\u0161</store>");
                Assert.True((bool)stored["isOk"]);
                Assert.Equal("ca", (string)stored["userIdentity"]);
                // The table shows bodies escaped: the line break becomes %0A, and the character
                // U+0161 becomes %u0161 both where it was sent as %u0161 and where it was sent raw
                // as UTF-8, so the two encodings arrive as the same text.
                run.Until("l2/lht", answer => answer.Contains("CMT: www.example.com/page2") && answer.Contains("Body%0A%u0161%20%u0161"));

                // After logout the store is refused with isOk false and the sign-in message, while
                // the HTTP status stays 200, since Request asserts it.
                ProgramRun.Request(6310, "<logout/>");
                var refused = ProgramRun.Request(6310, "<store url=\"www.example.com%2Fpage3\">Anonymous</store>");
                Assert.False((bool)refused["isOk"]);
                Assert.Equal("User must be signed-in to perform this operation.", (string)refused["inner"]);
            }
        }

        [Fact]
        public void LoginIsPolledAndLogoutClearsTheIdentity()
        {
            using (var run = ProgramRun.StartWithCa(6320))
            {
                var login = Login(6320, "ca", "secret");
                Assert.True((bool)login["isOk"]);
                Assert.Equal("ca", (string)login["userIdentity"]);

                var bad = Login(6320, "ca", "wrong");
                Assert.False((bool)bad["isOk"]);
                Assert.Equal("Bad password.", (string)bad["inner"]);

                // Logout answers at once, with no polling, and its userIdentity is null.
                Assert.Null((string)ProgramRun.Request(6320, "<logout/>")["userIdentity"]);
            }
        }

        [Fact]
        public void RegistrationIsPolledWithTheCasContacted()
        {
            using (var run = ProgramRun.StartWithCa(6330))
            {
                run.AddInstances(1);
                run.Command("l2/lin ca secret");
                run.Command("i 1");
                // Registration is tried only after l2/lht shows a MOTD key= entry.
                run.Until("l2/lht", table => table.Contains("MOTD key="));

                const string register = "<register><credentials nickname=\"carol\" pwd=\"pw\"/></register>";
                ProgramRun.Request(6331, register);
                var answer = ProgramRun.PollUntilDone(6331, "<register/>");
                // A successful registration reports that the CA answered, logs exactly one
                // attempt, sent to the CA's port 6330 with no error, and leaves the new nickname
                // as the identity.
                Assert.True((bool)answer["inner"]["caResponded"]);
                Assert.True((bool)answer["inner"]["regSuccess"]);
                var attempt = answer["inner"]["log"].Single();
                Assert.Equal("127.0.0.1:6330", (string)attempt["caAddress"]);
                Assert.False((bool)attempt["isError"]);
                Assert.Equal("carol", (string)answer["userIdentity"]);

                // Registering the same nickname again still completes, but fails with the occupied
                // message.
                ProgramRun.Request(6331, register);
                answer = ProgramRun.PollUntilDone(6331, "<register/>");
                Assert.False((bool)answer["inner"]["regSuccess"]);
                Assert.Equal("This nickname is already occupied.", (string)answer["inner"]["regFailedMsg"]);
            }
        }

        [Fact]
        public void AClientsStateIsSavedAndRetrieved()
        {
            using (var run = ProgramRun.StartWithCa(6340))
            {
                // The state body is percent-escaped: %7B%22a%22%3A1%7D unescapes to {"a":1}, which
                // retrieve_state returns for the same clientid.
                Assert.True((bool)ProgramRun.Request(6340, "<send_state clientid=\"c1\">%7B%22a%22%3A1%7D</send_state>")["isOk"]);
                Assert.Equal("{\"a\":1}", (string)ProgramRun.Request(6340, "<retrieve_state clientid=\"c1\"/>")["inner"]);
                // An unknown clientid gives a null inner value rather than a failure.
                Assert.Null((string)ProgramRun.Request(6340, "<retrieve_state clientid=\"c2\"/>")["inner"]);
            }
        }

        [Fact]
        public void BadRequestsAreRefused()
        {
            using (var run = ProgramRun.StartWithCa(6350))
            {
                // Each of these gets 400 instead of a JSON answer: an unknown element, a body that
                // is not XML, and login or register with no credentials child.
                Assert.Equal(400, ProgramRun.Post(6350, "<request><bogus/></request>").Item1);
                Assert.Equal(400, ProgramRun.Post(6350, "not xml").Item1);
                Assert.Equal(400, ProgramRun.Post(6350, "<request><login/></request>").Item1);
                Assert.Equal(400, ProgramRun.Post(6350, "<request><register/></request>").Item1);

                // A URL that cannot carry comments still gets 200, with isOk false and the message
                // in inner.
                var lookup = ProgramRun.Request(6350, "<lookup url=\"localhost\"/>");
                Assert.False((bool)lookup["isOk"]);
                Assert.Equal("This URL is not commentable.", (string)lookup["inner"]);

                // For a nickname with no certificate, the polled login ends with isOk false and
                // this message.
                var unknown = Login(6350, "nobody", "pw");
                Assert.False((bool)unknown["isOk"]);
                Assert.Equal("Certificate for this nickname not found.", (string)unknown["inner"]);
            }
        }
    }
}
