using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TestSupport;
using Xunit;
using static WebHandler.ChatClass;

namespace WebHandler.Tests
{
    /// <summary>
    /// The "portal" collection shares one PortalFixture, and xUnit runs the tests of one collection
    /// one at a time, which these tests need because they rewrite static Config and AuthSession.
    /// </summary>
    [Collection("portal")]
    public class ChatTests
    {
        public ChatTests(PortalFixture portal)
        {
            Config.LauncherAPIUrl = portal.Portal.Base + "/api/launcher";
            // Null keeps the site chat path in use. The empty string that some tests set instead
            // makes site calls return null or fail, as the fallback and friends tests show.
            Config.SiteChatBaseUrl = null;
            SignIn("alice", "alice-pass");
        }

        private static void SignIn(string login, string password)
        {
            AuthSession.Username = login;
            AuthSession.Password = password;
        }

        [Fact]
        public async Task GeneralChatSendsAndLists()
        {
            var sent = ChatSendResponse.FromJson(await SendMessageJson("alice", "alice-pass", "Кто идёт в Наксрамас?"));
            Assert.True(sent.Ok);
            // Listing from one below the new id returns only the message just sent, which
            // Assert.Single relies on.
            var list = ChatMessagesResponse.FromJson(await GetMessagesJson(sent.Id - 1, 10));
            Assert.Equal("Кто идёт в Наксрамас?", Assert.Single(list.Messages).Body);

            // A wrong password gives a reply whose ok is false, not an exception.
            Assert.False(ChatSendResponse.FromJson(await SendMessageJson("alice", "wrong", "x")).Ok);
        }

        [Fact]
        public async Task ThreadsComeFromTheSite()
        {
            var threads = ThreadsResponse.FromJson(await GetThreadsListJson("alice", "alice-pass")).Threads;
            var general = Assert.Single(threads, t => t.Type == "channel");
            Assert.Equal("general", general.Slug);
            Assert.NotNull(general.Last);
            Assert.Equal(general.Snippet, general.Last.Body);
        }

        [Fact]
        public async Task ThreadsFallBackToTheAppEndpoint()
        {
            // The site refuses the header password (ok false), the app endpoint takes the form one.
            AuthSession.Password = "stale";
            var threads = ThreadsResponse.FromJson(await GetThreadsListJson("alice", "alice-pass")).Threads;
            Assert.Contains(threads, t => t.Slug == "general");

            // With an empty site base URL the site call gives null, so the listing can only come
            // from the app endpoint, which reports "unauthorized" for a bad password.
            Config.SiteChatBaseUrl = "";
            Assert.Null(await SiteChatThreadsJson("alice"));
            Assert.Contains(ThreadsResponse.FromJson(await GetThreadsListJson("alice", "alice-pass")).Threads, t => t.Slug == "general");
            Assert.Contains("unauthorized", await GetThreadsListJson("alice", "wrong"));
        }

        [Fact]
        public async Task ThreadMessagesWithAttachmentsAndUpload()
        {
            string file = Path.Combine(StandIn.TempDir(), "screen.png");
            File.WriteAllBytes(file, new byte[] { 137, 80, 78, 71, 1, 2, 3 });
            var upload = ChatUploadResponse.FromJson(await UploadAttachmentJson("alice", 1, file));
            Assert.True(upload.Ok);
            Assert.Equal("image", upload.Kind);
            Assert.Equal("screen.png", upload.Name);

            var attachment = new ChatAttachment { Url = upload.Url, Name = upload.Name, Kind = upload.Kind };
            var sent = ChatSendResponse.FromJson(await SendToThreadJson("alice", "alice-pass", 1, "скрин", new List<ChatAttachment> { attachment }));
            Assert.True(sent.Ok);

            // Outgoing is true because the same user who sent the message is the one reading the
            // thread.
            var messages = ChatMessagesResponse.FromJson(await GetThreadMessagesJson("alice", "alice-pass", 1, sent.Id - 1, 20));
            Assert.Equal(1, messages.ThreadId);
            var message = Assert.Single(messages.Messages);
            Assert.True(message.Outgoing);
            Assert.Equal(upload.Url, Assert.Single(message.Attachments).Url);
        }

        [Fact]
        public async Task SelfProfileTakesPostingRightsFromBesideTheProfile()
        {
            SignIn("carol", "carol-pass");
            var profile = Profile.FromJson(await GetSelfProfileJson("carol", "carol-pass"));
            Assert.Equal("Carolinn", profile.DisplayName);
            Assert.False(profile.CanPost);
            Assert.Equal("Чат недоступен: аккаунт заблокирован.", profile.DenyReason);

            SignIn("alice", "alice-pass");
            Assert.True(Profile.FromJson(await GetSelfProfileJson("alice", "alice-pass")).CanPost);
        }

        [Fact]
        public async Task UserProfilesSearchAndDirectThreads()
        {
            var profiles = Profile.FromJsonDictionary(await GetUserProfilesJson(new long[] { 2, 99 }));
            Assert.Equal("Borgar", profiles["2"].DisplayName);
            // An unknown id still appears as a key, mapped to null.
            Assert.Null(profiles["99"]);

            var found = CharSearchResponse.FromJson(await SearchCharactersJson("alice", "alice-pass", "ALI")).Results;
            // "ALI" finds both names, so matching ignores case here, and sorting makes the check
            // independent of reply order.
            Assert.Equal(new[] { "Alibank", "Alitra" }, found.Select(c => c.Name).OrderBy(n => n));
            Assert.All(found, c => Assert.Equal(1, c.OwnerUserId));

            var first = DmOpenResponse.FromJson(await OpenDmJson("alice", "alice-pass", 2));
            Assert.True(first.Ok);
            // Opening a DM with the same peer twice returns the existing thread, not a new one.
            Assert.Equal(first.ThreadId, DmOpenResponse.FromJson(await OpenDmJson("alice", "alice-pass", 2)).ThreadId);
            var dm = Assert.Single(ThreadsResponse.FromJson(await GetThreadsListJson("alice", "alice-pass")).Threads, t => t.Id == first.ThreadId);
            Assert.Equal(2, dm.DmPeerUserId);
            // User 1 owns the characters found above, so this asks for a DM with the signed-in
            // user herself, which is refused.
            Assert.False(DmOpenResponse.FromJson(await OpenDmJson("alice", "alice-pass", 1)).Ok);
        }

        [Fact]
        public async Task DirectMessageNotifiesThePeerUntilCleared()
        {
            SignIn("bob", "bob-pass");
            var dm = DmOpenResponse.FromJson(await OpenDmJson("bob", "bob-pass", 1));
            SignIn("alice", "alice-pass");
            // Clearing first drops earlier notifications, so the badge counts only the message
            // sent next.
            await ClearNotificationsJson("alice", "alice-pass");
            SignIn("bob", "bob-pass");
            Assert.True(ChatSendResponse.FromJson(await SendToThreadJson("bob", "bob-pass", dm.ThreadId, "Ты в игре?")).Ok);

            SignIn("alice", "alice-pass");
            var panel = NotificationsPanelResponse.FromJson(await GetNotificationsPanelJson("alice", "alice-pass"));
            Assert.Equal(1, panel.Badge);
            Assert.Equal("Ты в игре?", panel.Items[0].Body);
            Assert.Equal(dm.ThreadId, panel.Items[0].ThreadId);

            // The clear call has no typed response here, so its reply is read directly as JSON.
            Assert.True(Newtonsoft.Json.Linq.JObject.Parse(await ClearNotificationsJson("alice", "alice-pass")).Value<bool>("ok"));
            Assert.Equal(0, NotificationsPanelResponse.FromJson(await GetNotificationsPanelJson("alice", "alice-pass")).Badge);
        }

        [Fact]
        public async Task FriendsAndRequests()
        {
            var friends = await GetFriends("alice", "alice-pass");
            Assert.True(friends.Ok);
            Assert.Equal("Borgar", Assert.Single(friends.Friends).DisplayName);
            Assert.Equal(1, (await GetFriendRequestsCount("alice", "alice-pass")).IncomingCount);

            Config.SiteChatBaseUrl = "";
            // With an empty site base URL the friends call reports Ok false rather than throwing.
            Assert.False((await GetFriends("alice", "alice-pass")).Ok);
        }

        [Fact]
        public async Task VotingListsServersAndStarts()
        {
            SignIn("bob", "bob-pass");
            var servers = VotingServersResponse.FromJson(await GetSiteVotingServersJson()).Servers;
            Assert.Equal(new[] { 1, 2 }, servers.Select(s => s.Id));

            var before = VotingListResponse.FromJson(await GetSiteVotingListJson("bob"));
            Assert.True(before.Platforms.Single(p => p.Name == "topg").CanVoteNow);

            var start = VotingStartResponse.FromJson(await StartSiteVotingJson("bob", "topg", 1));
            Assert.True(start.Ok);
            Assert.Equal("https://portal.example/vote/topg", start.Url);

            var after = VotingListResponse.FromJson(await GetSiteVotingListJson("bob")).Platforms.Single(p => p.Name == "topg");
            Assert.False(after.CanVoteNow);
            Assert.Equal(1, after.Status);
            var again = VotingStartResponse.FromJson(await StartSiteVotingJson("bob", "topg"));
            Assert.Equal("cooldown", again.Error);
        }

        [Fact]
        public async Task MainCharacterByEmailAndByGameAccount()
        {
            var byEmail = SiteMainCharacterResponse.FromJson(await GetSiteMainCharacterByEmailJson("alice@example.test"));
            Assert.Equal("Alitra", byEmail.Character.Name);
            Assert.Equal(1, byEmail.Character.ServerId);

            // Game account 101 on server 2 resolves to a different character than the email
            // lookup, and the reply includes the server name.
            var byAccount = SiteMainCharacterResponse.FromJson(await GetSiteMainCharacterByGameAccountJson(101, 2));
            Assert.Equal("Alibank", byAccount.Character.Name);
            Assert.Equal("Тёмный Портал x5", byAccount.Character.ServerName);

            Assert.Equal("not_found", SiteMainCharacterResponse.FromJson(await GetSiteMainCharacterByEmailJson("nobody@example.test")).Error);
            // An account id of 0 gives a null reply, unlike the unknown email above, which gives
            // an error object.
            Assert.Null(await GetSiteMainCharacterByGameAccountJson(0, 1));
        }
    }
}
