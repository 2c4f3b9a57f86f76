using Xunit;
using static WebHandler.ChatClass;

namespace WebHandler.Tests
{
    public class RulesTests
    {
        [Fact]
        public void LocFallsBackToRussianThenToTheKey()
        {
            // Loc.CurrentLanguage is static, so the finally block leaves it at "ru" for other
            // tests even when an assertion fails.
            try
            {
                Loc.CurrentLanguage = "en";
                Assert.Equal("CANCEL", Loc.Get("confirm_cancel"));
                Assert.Equal(Loc.RuStrings["dl_eta_prefix_ru"], Loc.Get("dl_eta_prefix_ru"));
                Assert.Equal("no_such_key", Loc.Get("no_such_key"));
                Assert.Equal("Banned", Loc.TranslateServerValue("Забанен"));
                Assert.Equal("активен", Loc.TranslateServerValue("активен"));

                Loc.CurrentLanguage = "ru";
                // Under Russian this key comes back unchanged, so lookups do not fall back to
                // another language.
                Assert.Equal("dl_eta_prefix_en", Loc.Get("dl_eta_prefix_en"));
                Assert.Equal("Забанен", Loc.TranslateServerValue("Забанен"));
            }
            finally { Loc.CurrentLanguage = "ru"; }
        }

        [Fact]
        public void ParsersSurviveEmptyAndMalformedReplies()
        {
            // Each bad reply, including the literal JSON null, must give empty lists, Ok false or
            // a null profile rather than an exception.
            foreach (var bad in new[] { null, "", "  ", "<html>Fatal error</html>", "null" })
            {
                Assert.Empty(ChatMessagesResponse.FromJson(bad).Messages);
                Assert.Empty(ThreadsResponse.FromJson(bad).Threads);
                Assert.False(ChatSendResponse.FromJson(bad).Ok);
                Assert.Null(Profile.FromJson(bad));
                Assert.Empty(Profile.FromJsonDictionary(bad));
                Assert.Empty(NotificationsPanelResponse.FromJson(bad).Items);
                Assert.False(VotingListResponse.FromJson(bad).Ok);
            }
            // Error tells blank input ("empty") apart from text that fails to parse ("parse").
            Assert.Equal("empty", ChatSendResponse.FromJson(" ").Error);
            Assert.Equal("parse", ChatSendResponse.FromJson("{oops").Error);
        }

        [Fact]
        public void RepliesWithByteOrderMarkAndOddNumberFieldsParse()
        {
            // A leading byte order mark, surrounding whitespace and an id sent as a string above
            // the int range still parse, with the id read as a long.
            var reply = ChatSendResponse.FromJson("\uFEFF {\"ok\":true,\"id\":\"3000000000\"}\r\n");
            Assert.True(reply.Ok);
            Assert.Equal(3000000000L, reply.Id);

            // An id given as an object falls back to 0, and the other fields are still read.
            reply = ChatSendResponse.FromJson("{\"ok\":true,\"id\":{\"value\":5},\"message\":\"sent\"}");
            Assert.Equal((true, 0L, "sent"), (reply.Ok, reply.Id, reply.Message));
        }
    }
}
