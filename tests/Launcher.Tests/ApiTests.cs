/*
 * Exercises the site and chat calls through ApiClient against the portal that LauncherFixture
 * starts, since the launcher collection points the site base at it. Fields turns alternating name
 * and value strings into a dictionary, and App and Post wrap PostAppAsync and PostChatAsync so
 * each call reads as a list of pairs. The tests check three kinds of reply. A success comes back
 * as parsed JSON. An error status with a JSON body comes back as that object, with ok false and
 * httpStatus added. A non-JSON or throttled reply throws HttpRequestException with a Russian
 * message.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SybeMex.Launcher.Services;
using TestSupport;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>The site calls, sent through ApiClient with the fields that LauncherBridge sends.</summary>
    [Collection("launcher")]
    public class ApiTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own client from
        /// this field.
        /// </summary>
        private readonly ApiClient _api = new ApiClient();

        /// <summary>
        /// Reads the pairs as name, value, name, value and expects an even count. A repeated name
        /// keeps its last value because the indexer overwrites it.
        /// </summary>
        private static Dictionary<string, string> Fields(string[] pairs)
        {
            var fields = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2) fields[pairs[i]] = pairs[i + 1];
            return fields;
        }

        /// <summary>
        /// Site calls name their action in the type field, for example App("type", "realm_status").
        /// </summary>
        private Task<JToken> App(params string[] pairs) { return _api.PostAppAsync(Fields(pairs)); }

        /// <summary>
        /// The path is appended to the chat prefix, so Post("poll-vote", ...) goes to
        /// /api/launcher/chat/poll-vote. The login and password are given per call, which lets one
        /// test act as two users.
        /// </summary>
        private Task<JToken> Post(string path, string login, string password, params string[] pairs)
        {
            return _api.PostChatAsync("/api/launcher/chat/" + path, Fields(pairs), login, password);
        }

        [Fact]
        public async Task LoginIsAcceptedOrRefused()
        {
            var accepted = await App("type", "login_response", "user", "alice", "pass", "alice-pass");
            Assert.True(accepted.Value<bool>("logged"));
            // The returned username differs from the login, so this checks the server's own field
            // rather than an echo of the input.
            Assert.Equal("Alitra", accepted.Value<string>("username"));

            var refused = await App("type", "login_response", "user", "alice", "pass", "wrong");
            Assert.False(refused.Value<bool>("logged"));
            Assert.Equal("Неверный логин или пароль.", refused.Value<string>("response"));
        }

        [Fact]
        public async Task NewsOfTheLanguageAndRealmStatus()
        {
            // Only the English items come back, in the order the server lists them. The limit of
            // 12 is above the two items there, so both appear.
            var news = (JArray)await App("type", "news_list", "lang", "en", "limit", "12");
            Assert.Equal(new[] { "Winter festival", "Server launch" }, news.Select(n => n.Value<string>("title")));
            // A limit of 1 caps the Russian list at one item.
            Assert.Single(await App("type", "news_list", "lang", "ru", "limit", "1"));

            var realms = (JArray)await App("type", "realm_status");
            // Realm order matters here: the first is up and the second is down.
            Assert.Equal(new[] { true, false }, realms.Select(r => r.Value<bool>("online")));
        }

        [Fact]
        public async Task ChatThreadsMessagesSendAndPollVote()
        {
            var threads = await _api.GetChatAsync("/api/launcher/chat/threads", new Dictionary<string, string>(), "alice", "alice-pass");
            Assert.Contains(threads["threads"], t => t.Value<string>("slug") == "general");

            // An empty body is accepted when a poll is attached. The poll travels as a JSON string
            // inside a form field, and attachments travel as an empty JSON array.
            var sent = await Post("send", "alice", "alice-pass", "thread_id", "1", "body", "", "attachments", "[]",
                "poll", "{\"question\":\"Рейд в 20:00?\",\"options\":[\"Да\",\"Нет\"]}");
            long id = sent.Value<long>("id");
            // since_id is id - 1, so only the new message comes back, and Single below fails on
            // any other count. The messages are read as a second user.
            var messages = await _api.GetChatAsync("/api/launcher/chat/messages", new Dictionary<string, string>
            {
                { "thread_id", "1" }, { "since_id", (id - 1).ToString() }, { "limit", "100" }
            }, "bob", "bob-pass");
            var poll = messages["messages"].Single()["poll"];
            Assert.Equal("Рейд в 20:00?", poll.Value<string>("question"));

            Assert.True((await Post("poll-vote", "bob", "bob-pass", "message_id", id.ToString(), "option_index", "1")).Value<bool>("ok"));
            // An error status with a JSON object comes back as that object, marked.
            var again = await Post("poll-vote", "bob", "bob-pass", "message_id", id.ToString(), "option_index", "0");
            Assert.False(again.Value<bool>("ok"));
            Assert.Equal(409, again.Value<int>("httpStatus"));
            Assert.Equal("already_voted", again.Value<string>("error"));

            // With the same since_id the one message comes back with its counts. Option 0 has no
            // votes and option 1 has the single accepted vote; the refused second vote is not
            // counted.
            var counted = await _api.GetChatAsync("/api/launcher/chat/messages", new Dictionary<string, string>
            {
                { "thread_id", "1" }, { "since_id", (id - 1).ToString() }, { "limit", "60" }
            }, "alice", "alice-pass");
            Assert.Equal(new[] { 0, 1 }, counted["messages"][0]["poll"]["options"].Select(o => o.Value<int>("votes")));
        }

        [Fact]
        public async Task UploadedFileIsServedAtItsUrl()
        {
            string file = Path.Combine(StandIn.TempDir(), "notes.txt");
            File.WriteAllText(file, "список рейда");
            // Uploads to thread 1, then fetches the returned url and compares the bytes with the
            // source file, Cyrillic UTF-8 text included.
            var upload = await _api.UploadChatAttachmentAsync("/api/launcher/chat/upload", 1, file, "alice", "alice-pass");
            Assert.Equal("file", upload.Value<string>("kind"));
            using (var response = await _api.GetFileAsync(upload.Value<string>("url"), 0, CancellationToken.None))
                Assert.Equal(File.ReadAllBytes(file), await response.Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task DirectMessageNotifiesUntilCleared()
        {
            // Opens a direct thread with user id 1; the reply's threadId is where the message
            // below is sent.
            var dm = await Post("dm-open", "bob", "bob-pass", "peer_user_id", "1");
            // Clearing first drops notifications left by earlier tests, so the badge counts only
            // the message sent next.
            await Post("notifications/clear", "alice", "alice-pass");
            await Post("send", "bob", "bob-pass", "thread_id", dm.Value<string>("threadId"), "body", "Ты в игре?", "attachments", "[]");

            var notifications = await _api.GetChatAsync("/api/launcher/chat/notifications", new Dictionary<string, string>(), "alice", "alice-pass");
            Assert.Equal(1, notifications.Value<int>("badge"));
            Assert.Equal("Borgar", notifications["items"][0].Value<string>("authorName"));

            Assert.True((await Post("notifications/clear", "alice", "alice-pass")).Value<bool>("ok"));
            // After the clear the item list is empty, not just the badge.
            Assert.Empty((await _api.GetChatAsync("/api/launcher/chat/notifications", new Dictionary<string, string>(), "alice", "alice-pass"))["items"]);
        }

        [Fact]
        public async Task GifsMatchTheQueryUpToTheLimit()
        {
            // Matching ignores case: DANCE finds two results, and the same query with limit 1 is
            // cut to one.
            Assert.Equal(2, (await _api.GetChatGifsAsync("DANCE", 9))["gifs"].Count());
            Assert.Single((await _api.GetChatGifsAsync("dance", 1))["gifs"]);
        }

        [Fact]
        public async Task ResponseRules()
        {
            // A wrong password gives 401 as a marked JSON object rather than an exception.
            var refused = await _api.GetChatAsync("/api/launcher/chat/threads", new Dictionary<string, string>(), "alice", "wrong");
            Assert.Equal(401, refused.Value<int>("httpStatus"));
            Assert.Equal("unauthorized", refused.Value<string>("error"));

            // A 404 whose body is not JSON throws, and the status number appears in the message.
            var notJson = await Assert.ThrowsAsync<HttpRequestException>(() =>
                _api.GetChatAsync("/api/launcher/chat/no-such-call", new Dictionary<string, string>(), "alice", "alice-pass"));
            Assert.Equal("Сервер вернул не JSON (404).", notJson.Message);

            // The stand-in answers a repeated vote start within its cooldown with 429.
            await _api.PostChatAsync("/api/launcher/voting/start", new Dictionary<string, string> { { "name", "mmotop" } }, "carol", "carol-pass");
            // The second start within the cooldown throws with the throttling message instead of
            // returning a marked object.
            var tooMany = await Assert.ThrowsAsync<HttpRequestException>(() =>
                _api.PostChatAsync("/api/launcher/voting/start", new Dictionary<string, string> { { "name", "mmotop" } }, "carol", "carol-pass"));
            Assert.Equal("Слишком много запросов. Повторите попытку позже.", tooMany.Message);
        }
    }
}
