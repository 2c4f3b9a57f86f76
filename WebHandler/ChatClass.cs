/*
 * Defines the JSON models for chat, threads, profiles, character search, notifications, friends,
 * site main character and server voting, together with static calls that fetch those replies as
 * raw JSON strings. Most chat calls try the site chat endpoints under Config.SiteChatBaseUrl
 * first, passing the login plus AuthSession.Password to WebTool. If that reply is missing or its
 * "ok" flag is not true, they fall back to a form POST to Config.AppUrl, where a "type" field
 * names the action and the user and pass fields carry the credentials. Some site replies are
 * reshaped into the launcher's own model shape before being returned; others are returned
 * unchanged. Each model's FromJson runs WebTool.SanitizeJsonBody and then deserializes with
 * Converter.Settings. Where deserialization yields null or throws, it returns a default object
 * instead of throwing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WebHandler
{
    /// <summary>
    /// Holds no instance state: every request method is static and reads only its arguments plus
    /// the shared statics Config and AuthSession, so the nested classes are plain data carriers.
    /// </summary>
    public class ChatClass
    {
        /// <summary>
        /// One chat message as used in message lists and as Thread.Last; when
        /// SiteThreadsToLauncherJson builds a Last from a thread snippet, only Body, UserName,
        /// UserColor and Ts are set and the rest keep their defaults (Id 0, Outgoing false).
        /// </summary>
        public class ChatMessage
        {
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("userId")] public long UserId { get; set; }
            [JsonProperty("userName")] public string UserName { get; set; }
            [JsonProperty("userAvatar")] public string UserAvatar { get; set; }
            [JsonProperty("body")] public string Body { get; set; }
            [JsonProperty("ts")] public long Ts { get; set; }
            /// <summary>Цвет ника, с сервера</summary>
            [JsonProperty("userColor")] public string? UserColor { get; set; }
            /// <summary>Иконка расы (URL), с сервера</summary>
            [JsonProperty("raceIconUrl")] public string? RaceIconUrl { get; set; }
            /// <summary>Имя сервера (реалма), если API отдаёт</summary>
            [JsonProperty("realmName")] public string? RealmName { get; set; }
            /// <summary>Сообщение от текущего аккаунта</summary>
            [JsonProperty("outgoing")] public bool Outgoing { get; set; }
            /// <summary>Вложения</summary>
            [JsonProperty("attachments")] public List<ChatAttachment>? Attachments { get; set; }
        }

        /// <summary>
        /// Attachment descriptor; SendToThreadJson serializes a list of these with JsonConvert
        /// defaults, so the JsonProperty names give the site an array of objects with url, name and
        /// kind keys.
        /// </summary>
        public class ChatAttachment
        {
            [JsonProperty("url")] public string? Url { get; set; }
            [JsonProperty("name")] public string? Name { get; set; }
            [JsonProperty("kind")] public string? Kind { get; set; }
        }

        /// <summary>
        /// Launcher-side message list shape; SiteMessagesToLauncherJson also produces this shape
        /// from a site reply, so both sources parse through the same FromJson.
        /// </summary>
        public class ChatMessagesResponse
        {
            [JsonProperty("messages")] public List<ChatMessage> Messages { get; set; }
            /// <summary>ID треда (если сервер вернул)</summary>
            [JsonProperty("threadId")] public long ThreadId { get; set; }

            /// <summary>
            /// Returns an empty Messages list for blank input, a JSON null literal, or a parse
            /// exception; JSON that parses but has no messages key leaves Messages null, so the
            /// non-null list is guaranteed only on those three paths.
            /// </summary>
            public static ChatMessagesResponse FromJson(string json)
            {
                // Sanitizing comes before the blank check, so a body that becomes blank after
                // sanitizing takes the empty-list path.
                json = WebTool.SanitizeJsonBody(json);
                if (string.IsNullOrWhiteSpace(json))
                    return new ChatMessagesResponse { Messages = new List<ChatMessage>() };
                try
                {
                    var r = JsonConvert.DeserializeObject<ChatMessagesResponse>(json, Converter.Settings);
                    // DeserializeObject returns null for input such as the literal null, which is
                    // why a second default is built here as well as in the catch.
                    if (r == null) { r = new ChatMessagesResponse(); r.Messages = new List<ChatMessage>(); }
                    return r;
                }
                catch { return new ChatMessagesResponse { Messages = new List<ChatMessage>() }; }
            }
        }

        /// <summary>
        /// Reply to a send; when nothing usable arrives, Ok is false and Error holds the local code
        /// "empty" for a blank body or "parse" for an unreadable one, whereas a parsed server reply
        /// keeps whatever error text the server sent.
        /// </summary>
        public class ChatSendResponse
        {
            [JsonProperty("ok")] public bool Ok { get; set; }
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("error")] public string? Error { get; set; }
            [JsonProperty("message")] public string? Message { get; set; }

            /// <summary>
            /// Same three-way fallback as the other parsers, but failures are marked with Ok false
            /// and a local Error code rather than an empty collection.
            /// </summary>
            public static ChatSendResponse FromJson(string json)
            {
                json = WebTool.SanitizeJsonBody(json);
                if (string.IsNullOrWhiteSpace(json))
                    return new ChatSendResponse { Ok = false, Error = "empty" };
                try
                {
                    var r = JsonConvert.DeserializeObject<ChatSendResponse>(json, Converter.Settings);
                    if (r == null) { r = new ChatSendResponse(); r.Ok = false; r.Error = "parse"; }
                    return r;
                }
                catch { return new ChatSendResponse { Ok = false, Error = "parse" }; }
            }
        }

        /// <summary>
        /// Reply to UploadAttachmentJson; its Url, Name and Kind fields match ChatAttachment, so a
        /// successful upload can be copied into an attachment for SendToThreadJson.
        /// </summary>
        public class ChatUploadResponse
        {
            [JsonProperty("ok")] public bool Ok { get; set; }
            [JsonProperty("url")] public string? Url { get; set; }
            [JsonProperty("name")] public string? Name { get; set; }
            [JsonProperty("kind")] public string? Kind { get; set; }
            [JsonProperty("error")] public string? Error { get; set; }
            [JsonProperty("message")] public string? Message { get; set; }

            /// <summary>
            /// Blank input gives Error "empty"; a null result or an exception gives Error "parse";
            /// both set Ok false.
            /// </summary>
            public static ChatUploadResponse FromJson(string json)
            {
                json = WebTool.SanitizeJsonBody(json);
                if (string.IsNullOrWhiteSpace(json))
                    return new ChatUploadResponse { Ok = false, Error = "empty" };
                try
                {
                    var r = JsonConvert.DeserializeObject<ChatUploadResponse>(json, Converter.Settings);
                    if (r == null) { r = new ChatUploadResponse(); r.Ok = false; r.Error = "parse"; }
                    return r;
                }
                catch { return new ChatUploadResponse { Ok = false, Error = "parse" }; }
            }
        }

        /// <summary>
        /// Thread list entry; the site path fills every field except Peer, and it fills Last only
        /// when the site row carries a snippet or snippet lead.
        /// </summary>
        public class Thread
        {
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("type")] public string? Type { get; set; }
            [JsonProperty("slug")] public string? Slug { get; set; }
            [JsonProperty("title")] public string? Title { get; set; }
            [JsonProperty("avatarUrl")] public string? AvatarUrl { get; set; }
            [JsonProperty("updatedAt")] public long UpdatedAt { get; set; }
            [JsonProperty("last")] public ChatMessage? Last { get; set; }
            [JsonProperty("unread")] public int Unread { get; set; }
            [JsonProperty("muted")] public bool Muted { get; set; }
            [JsonProperty("peer")] public Profile? Peer { get; set; }          // DM: профиль второго участника
            [JsonProperty("snippet")] public string? Snippet { get; set; }
            [JsonProperty("snippetLead")] public string? SnippetLead { get; set; }
            [JsonProperty("snippetLeadColor")] public string? SnippetLeadColor { get; set; }
            [JsonProperty("time")] public string? Time { get; set; }
            /// <summary>user_id собеседника для личного диалога (null для канала)</summary>
            [JsonProperty("dmPeerUserId")] public long? DmPeerUserId { get; set; }
        }

        /// <summary>
        /// Wrapper for the thread list; SiteThreadsToLauncherJson serializes this type, so site and
        /// fallback thread replies are read by the same FromJson.
        /// </summary>
        public class ThreadsResponse
        {
            [JsonProperty("threads")] public List<Thread> Threads { get; set; }

            /// <summary>
            /// Blank, null or unparseable input yields an empty Threads list rather than null.
            /// </summary>
            public static ThreadsResponse FromJson(string json)
            {
                json = WebTool.SanitizeJsonBody(json);
                if (string.IsNullOrWhiteSpace(json))
                    return new ThreadsResponse { Threads = new List<Thread>() };
                try
                {
                    var r = JsonConvert.DeserializeObject<ThreadsResponse>(json, Converter.Settings);
                    if (r == null) { r = new ThreadsResponse(); r.Threads = new List<Thread>(); }
                    return r;
                }
                catch { return new ThreadsResponse { Threads = new List<Thread>() }; }
            }
        }

        /// <summary>
        /// Account profile used for the current user, for DM peers and for nick colouring in batch
        /// lookups.
        /// </summary>
        public class Profile
        {
            [JsonProperty("userId")] public long UserId { get; set; }
            [JsonProperty("login")] public string? Login { get; set; }
            [JsonProperty("email")] public string? Email { get; set; }
            [JsonProperty("displayName")] public string? DisplayName { get; set; }
            [JsonProperty("raceId")] public int RaceId { get; set; }
            [JsonProperty("classId")] public int ClassId { get; set; }
            [JsonProperty("gender")] public int Gender { get; set; }
            [JsonProperty("level")] public int Level { get; set; }
            [JsonProperty("classSlug")] public string? ClassSlug { get; set; }
            [JsonProperty("classColor")] public string? ClassColor { get; set; }
            [JsonProperty("realmId")] public int RealmId { get; set; }
            [JsonProperty("realmName")] public string? RealmName { get; set; }
            [JsonProperty("raceIconUrl")] public string? RaceIconUrl { get; set; }
            [JsonProperty("raceName")] public string? RaceName { get; set; }
            /// <summary>
            /// Defaults to true via the initializer, so a reply that omits canPost still
            /// deserializes as allowed to post.
            /// </summary>
            [JsonProperty("canPost")] public bool CanPost { get; set; } = true;
            [JsonProperty("denyReason")] public string? DenyReason { get; set; }

            /// <summary>
            /// Unlike the list parsers, this returns null for blank input or a parse failure, so
            /// callers must null-check the result.
            /// </summary>
            public static Profile FromJson(string json)
            {
                json = WebTool.SanitizeJsonBody(json);
                if (string.IsNullOrWhiteSpace(json)) return null;
                try { return JsonConvert.DeserializeObject<Profile>(json, Converter.Settings); }
                catch { return null; }
            }

            /// <summary>
            /// Parses the batch reply of GetUserProfilesJson, keyed by the user id as a string;
            /// entries may hold null Profile values, and any failure gives an empty dictionary.
            /// </summary>
            public static Dictionary<string, Profile> FromJsonDictionary(string json)
            {
                json = WebTool.SanitizeJsonBody(json);
                if (string.IsNullOrWhiteSpace(json))
                    return new Dictionary<string, Profile>();
                try
                {
                    // The ?? covers a JSON null literal, which deserializes to a null dictionary
                    // instead of throwing.
                    return JsonConvert.DeserializeObject<Dictionary<string, Profile>>(json, Converter.Settings)
                        ?? new Dictionary<string, Profile>();
                }
                catch { return new Dictionary<string, Profile>(); }
            }
        }

        /// <summary>
        /// One character search hit; OwnerUserId is the account that a DM can be opened with
        /// through OpenDmJson.
        /// </summary>
        public class CharSearchItem
        {
            [JsonProperty("realmId")] public int RealmId { get; set; }
            [JsonProperty("realmName")] public string? RealmName { get; set; }
            [JsonProperty("name")] public string? Name { get; set; }
            [JsonProperty("race")] public int Race { get; set; }
            [JsonProperty("class")] public int Class { get; set; }
            [JsonProperty("gender")] public int Gender { get; set; }
            [JsonProperty("ownerUserId")] public long OwnerUserId { get; set; }
            [JsonProperty("ownerUserName")] public string? OwnerUserName { get; set; }
            [JsonProperty("raceIconUrl")] public string? RaceIconUrl { get; set; }
        }

        /// <summary>
        /// Search result list; the site reply is returned unchanged by SearchCharactersJson, so it
        /// must already use the results key.
        /// </summary>
        public class CharSearchResponse
        {
            [JsonProperty("results")] public List<CharSearchItem> Results { get; set; }
            /// <summary>
            /// Blank, null or unparseable input yields an empty Results list.
            /// </summary>
            public static CharSearchResponse FromJson(string json)
            {
                json = WebTool.SanitizeJsonBody(json);
                if (string.IsNullOrWhiteSpace(json))
                    return new CharSearchResponse { Results = new List<CharSearchItem>() };
                try
                {
                    var r = JsonConvert.DeserializeObject<CharSearchResponse>(json, Converter.Settings);
                    if (r == null) { r = new CharSearchResponse(); r.Results = new List<CharSearchItem>(); }
                    return r;
                }
                catch { return new CharSearchResponse { Results = new List<CharSearchItem>() }; }
            }
        }

        /// <summary>
        /// Reply to opening a direct message; ThreadId is the thread to load afterwards.
        /// </summary>
        public class DmOpenResponse
        {
            [JsonProperty("ok")] public bool Ok { get; set; }
            [JsonProperty("threadId")] public long ThreadId { get; set; }
            [JsonProperty("error")] public string? Error { get; set; }
            [JsonProperty("message")] public string? Message { get; set; }
            /// <summary>
            /// Failures set only Ok false and leave Error null, unlike the send and upload parsers,
            /// which also set a local error code.
            /// </summary>
            public static DmOpenResponse FromJson(string json)
            {
                json = WebTool.SanitizeJsonBody(json);
                if (string.IsNullOrWhiteSpace(json))
                    return new DmOpenResponse { Ok = false };
                try
                {
                    var r = JsonConvert.DeserializeObject<DmOpenResponse>(json, Converter.Settings);
                    if (r == null) { r = new DmOpenResponse(); r.Ok = false; }
                    return r;
                }
                catch { return new DmOpenResponse { Ok = false }; }
            }
        }

        /// <summary>
        /// One notification entry; Id is a string here while ForumId and ThreadId are numeric.
        /// </summary>
        public class NotificationItem
        {
            [JsonProperty("kind")] public string? Kind { get; set; }
            [JsonProperty("id")] public string? Id { get; set; }
            [JsonProperty("forumId")] public long ForumId { get; set; }
            [JsonProperty("threadId")] public long ThreadId { get; set; }
            [JsonProperty("subject")] public string? Subject { get; set; }
            [JsonProperty("body")] public string? Body { get; set; }
            [JsonProperty("url")] public string? Url { get; set; }
            [JsonProperty("ts")] public long Ts { get; set; }
            [JsonProperty("authorName")] public string? AuthorName { get; set; }
        }

        /// <summary>
        /// Notification panel contents plus the Badge count; every fallback path sets Badge to 0
        /// and Items to an empty list.
        /// </summary>
        public class NotificationsPanelResponse
        {
            [JsonProperty("items")] public List<NotificationItem> Items { get; set; }
            [JsonProperty("badge")] public int Badge { get; set; }
            /// <summary>
            /// Blank, null or unparseable input yields no items and a zero badge.
            /// </summary>
            public static NotificationsPanelResponse FromJson(string json)
            {
                json = WebTool.SanitizeJsonBody(json);
                if (string.IsNullOrWhiteSpace(json))
                    return new NotificationsPanelResponse { Items = new List<NotificationItem>(), Badge = 0 };
                try
                {
                    var r = JsonConvert.DeserializeObject<NotificationsPanelResponse>(json, Converter.Settings);
                    if (r == null) { r = new NotificationsPanelResponse(); r.Items = new List<NotificationItem>(); r.Badge = 0; }
                    return r;
                }
                catch { return new NotificationsPanelResponse { Items = new List<NotificationItem>(), Badge = 0 }; }
            }
        }

        /// <summary>
        /// Site character record; its keys use snake_case (server_id, server_name), unlike the
        /// camelCase keys of the chat models.
        /// </summary>
        public class SiteCharacter
        {
            [JsonProperty("name")]
            public string? Name { get; set; }

            [JsonProperty("guid")]
            public long Guid { get; set; }

            [JsonProperty("race")]
            public int Race { get; set; }

            [JsonProperty("class")]
            public int Class { get; set; }

            [JsonProperty("level")]
            public int Level { get; set; }

            [JsonProperty("gender")]
            public int Gender { get; set; }

            [JsonProperty("server_id")]
            public int ServerId { get; set; }

            [JsonProperty("server_name")]
            public string? ServerName { get; set; }
        }

        /// <summary>
        /// Reply shape for both GetSiteMainCharacter calls; Character may be null even when parsing
        /// succeeds.
        /// </summary>
        public class SiteMainCharacterResponse
        {
            [JsonProperty("ok")]
            public bool Ok { get; set; }

            [JsonProperty("error")]
            public string? Error { get; set; }

            [JsonProperty("character")]
            public SiteCharacter? Character { get; set; }

            /// <summary>
            /// Blank input gives Error "empty"; a null result or an exception gives Error "parse".
            /// </summary>
            public static SiteMainCharacterResponse FromJson(string json)
            {
                json = WebTool.SanitizeJsonBody(json);
                if (string.IsNullOrWhiteSpace(json))
                    return new SiteMainCharacterResponse { Ok = false, Error = "empty" };
                try
                {
                    var r = JsonConvert.DeserializeObject<SiteMainCharacterResponse>(json, Converter.Settings);
                    if (r == null) { r = new SiteMainCharacterResponse(); r.Ok = false; r.Error = "parse"; }
                    return r;
                }
                catch { return new SiteMainCharacterResponse { Ok = false, Error = "parse" }; }
            }
        }

        /// <summary>
        /// Friend list entry with display colour and race icon for rendering.
        /// </summary>
        public class FriendItem
        {
            [JsonProperty("userId")] public long UserId { get; set; }
            [JsonProperty("displayName")] public string DisplayName { get; set; }
            [JsonProperty("classColor")] public string ClassColor { get; set; }
            [JsonProperty("raceIconUrl")] public string RaceIconUrl { get; set; }
        }

        /// <summary>
        /// Friend list reply; GetFriends passes site JSON or an empty string here, so a disabled
        /// site ends up as Ok false with an empty list.
        /// </summary>
        public class FriendsResponse
        {
            [JsonProperty("ok")] public bool Ok { get; set; }
            [JsonProperty("friends")] public List<FriendItem> Friends { get; set; }

            /// <summary>
            /// Blank, null or unparseable input yields Ok false and an empty Friends list.
            /// </summary>
            public static FriendsResponse FromJson(string json)
            {
                json = WebTool.SanitizeJsonBody(json);
                if (string.IsNullOrWhiteSpace(json))
                    return new FriendsResponse { Ok = false, Friends = new List<FriendItem>() };
                try
                {
                    var r = JsonConvert.DeserializeObject<FriendsResponse>(json, Converter.Settings);
                    if (r == null) { r = new FriendsResponse(); r.Ok = false; r.Friends = new List<FriendItem>(); }
                    return r;
                }
                catch { return new FriendsResponse { Ok = false, Friends = new List<FriendItem>() }; }
            }
        }

        /// <summary>
        /// Only the count of incoming friend requests is modelled; failures give Ok false and a
        /// count of 0.
        /// </summary>
        public class FriendRequestsResponse
        {
            [JsonProperty("ok")] public bool Ok { get; set; }
            [JsonProperty("incomingCount")] public int IncomingCount { get; set; }

            /// <summary>
            /// Blank, null or unparseable input yields Ok false and a zero count.
            /// </summary>
            public static FriendRequestsResponse FromJson(string json)
            {
                json = WebTool.SanitizeJsonBody(json);
                if (string.IsNullOrWhiteSpace(json))
                    return new FriendRequestsResponse { Ok = false, IncomingCount = 0 };
                try
                {
                    var r = JsonConvert.DeserializeObject<FriendRequestsResponse>(json, Converter.Settings);
                    if (r == null) { r = new FriendRequestsResponse(); r.Ok = false; r.IncomingCount = 0; }
                    return r;
                }
                catch { return new FriendRequestsResponse { Ok = false, IncomingCount = 0 }; }
            }
        }

        /// <summary>
        /// Voting platform entry; Amount, BonusAmount, UpdatedAt and Cooldown are kept as the
        /// server's strings, with no numeric or date parsing here.
        /// </summary>
        public class VotingPlatform
        {
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("title")] public string Title { get; set; }
            [JsonProperty("imageUrl")] public string ImageUrl { get; set; }
            [JsonProperty("status")] public int Status { get; set; }
            [JsonProperty("amount")] public string Amount { get; set; }
            [JsonProperty("bonusAmount")] public string BonusAmount { get; set; }
            [JsonProperty("updatedAt")] public string UpdatedAt { get; set; }
            [JsonProperty("cooldown")] public string Cooldown { get; set; }
            [JsonProperty("canVoteNow")] public bool CanVoteNow { get; set; }
        }

        /// <summary>
        /// Voting list reply; Enabled, VoteEnabled and DenyReason come from the server and keep
        /// their default false or null on the fallback paths.
        /// </summary>
        public class VotingListResponse
        {
            [JsonProperty("ok")] public bool Ok { get; set; }
            [JsonProperty("enabled")] public bool Enabled { get; set; }
            [JsonProperty("voteEnabled")] public bool VoteEnabled { get; set; }
            [JsonProperty("denyReason")] public string DenyReason { get; set; }
            [JsonProperty("platforms")] public List<VotingPlatform> Platforms { get; set; }

            /// <summary>
            /// Blank, null or unparseable input yields Ok false and an empty Platforms list.
            /// </summary>
            public static VotingListResponse FromJson(string json)
            {
                json = WebTool.SanitizeJsonBody(json);
                if (string.IsNullOrWhiteSpace(json))
                    return new VotingListResponse { Ok = false, Platforms = new List<VotingPlatform>() };
                try
                {
                    var r = JsonConvert.DeserializeObject<VotingListResponse>(json, Converter.Settings);
                    if (r == null) { r = new VotingListResponse(); r.Ok = false; r.Platforms = new List<VotingPlatform>(); }
                    return r;
                }
                catch { return new VotingListResponse { Ok = false, Platforms = new List<VotingPlatform>() }; }
            }
        }

        /// <summary>
        /// Reply to StartSiteVotingJson; Url is the address returned by the server for the chosen
        /// platform.
        /// </summary>
        public class VotingStartResponse
        {
            [JsonProperty("ok")] public bool Ok { get; set; }
            [JsonProperty("url")] public string Url { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("status")] public int Status { get; set; }
            [JsonProperty("error")] public string Error { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("cooldown")] public string Cooldown { get; set; }

            /// <summary>
            /// Blank input gives Error "empty"; a null result or an exception gives Error "parse".
            /// </summary>
            public static VotingStartResponse FromJson(string json)
            {
                json = WebTool.SanitizeJsonBody(json);
                if (string.IsNullOrWhiteSpace(json))
                    return new VotingStartResponse { Ok = false, Error = "empty" };
                try
                {
                    var r = JsonConvert.DeserializeObject<VotingStartResponse>(json, Converter.Settings);
                    if (r == null) { r = new VotingStartResponse(); r.Ok = false; r.Error = "parse"; }
                    return r;
                }
                catch { return new VotingStartResponse { Ok = false, Error = "parse" }; }
            }
        }

        /// <summary>
        /// Server choice for voting, carrying both the plain name and the localized name.
        /// </summary>
        public class VotingServer
        {
            [JsonProperty("id")] public int Id { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("nameEn")] public string NameEn { get; set; }
            [JsonProperty("localizedName")] public string LocalizedName { get; set; }
        }

        /// <summary>
        /// Server list reply for voting.
        /// </summary>
        public class VotingServersResponse
        {
            [JsonProperty("ok")] public bool Ok { get; set; }
            [JsonProperty("servers")] public List<VotingServer> Servers { get; set; }

            /// <summary>
            /// Blank, null or unparseable input yields Ok false and an empty Servers list.
            /// </summary>
            public static VotingServersResponse FromJson(string json)
            {
                json = WebTool.SanitizeJsonBody(json);
                if (string.IsNullOrWhiteSpace(json))
                    return new VotingServersResponse { Ok = false, Servers = new List<VotingServer>() };
                try
                {
                    var r = JsonConvert.DeserializeObject<VotingServersResponse>(json, Converter.Settings);
                    if (r == null) { r = new VotingServersResponse(); r.Ok = false; r.Servers = new List<VotingServer>(); }
                    return r;
                }
                catch { return new VotingServersResponse { Ok = false, Servers = new List<VotingServer>() }; }
            }
        }
        /// <summary>
        /// Raw site thread list, read only inside SiteThreadsToLauncherJson and never returned to
        /// callers.
        /// </summary>
        private class SiteThreadsResponse
        {
            [JsonProperty("ok")] public bool Ok { get; set; }
            [JsonProperty("threads")] public List<SiteThreadRow> Threads { get; set; }
        }

        /// <summary>
        /// Flat site row: it has no last-message object and no peer profile, so the converter
        /// builds Last from the snippet fields and leaves Peer null.
        /// </summary>
        private class SiteThreadRow
        {
            [JsonProperty("id")] public long Id { get; set; }
            [JsonProperty("type")] public string Type { get; set; }
            [JsonProperty("slug")] public string Slug { get; set; }
            [JsonProperty("title")] public string Title { get; set; }
            [JsonProperty("avatarUrl")] public string AvatarUrl { get; set; }
            [JsonProperty("snippet")] public string Snippet { get; set; }
            [JsonProperty("snippetLead")] public string SnippetLead { get; set; }
            [JsonProperty("snippetLeadColor")] public string SnippetLeadColor { get; set; }
            [JsonProperty("time")] public string Time { get; set; }
            [JsonProperty("unread")] public int Unread { get; set; }
            [JsonProperty("muted")] public bool Muted { get; set; }
            [JsonProperty("updatedAt")] public long UpdatedAt { get; set; }
            [JsonProperty("dmPeerUserId")] public long? DmPeerUserId { get; set; }
        }

        /// <summary>
        /// Raw site message list; its messages already match ChatMessage, so conversion only
        /// re-wraps them.
        /// </summary>
        private class SiteMessagesResponse
        {
            [JsonProperty("ok")] public bool Ok { get; set; }
            [JsonProperty("threadId")] public long ThreadId { get; set; }
            [JsonProperty("messages")] public List<ChatMessage> Messages { get; set; }
        }

        /// <summary>
        /// Raw site self reply where canPost and denyReason sit beside the profile rather than
        /// inside it; CanPost defaults to true when absent.
        /// </summary>
        private class SiteSelfResponse
        {
            [JsonProperty("ok")] public bool Ok { get; set; }
            [JsonProperty("profile")] public Profile Profile { get; set; }
            [JsonProperty("denyReason")] public string DenyReason { get; set; }
            [JsonProperty("canPost")] public bool CanPost { get; set; } = true;
        }
        /// <summary>
        /// Список сообщений общего чата. URL — в <see cref="Config.AppUrl"/>.
        /// </summary>
        public static async Task<string> GetMessagesJson(long sinceId, int limit)
        {
            // Public message list: only Config.AppUrl is used, with no site attempt and no
            // credentials; since_id and limit are sent as decimal strings.
            var post = new Dictionary<string, string>
            {
                { "type", "chat_messages_list" },
                { "since_id", sinceId.ToString() },
                { "limit", limit.ToString() }
            };
            // The last argument, 60, is larger than the 30 passed by the site GET and form calls.
            return await WebTool.GetStringFromPOST(Config.AppUrl, post, 60);
        }

        /// <summary>
        /// Sends to the common chat through the app URL only; null arguments are sent as empty
        /// strings rather than omitted.
        /// </summary>
        public static async Task<string> SendMessageJson(string username, string password, string body)
        {
            var post = new Dictionary<string, string>
            {
                { "type", "chat_send_message" },
                { "user", username ?? string.Empty },
                { "pass", password ?? string.Empty },
                { "body", body ?? string.Empty }
            };
            return await WebTool.GetStringFromPOST(Config.AppUrl, post, 60);
        }

        /// <summary>
        /// Site-first: a site reply with ok true is reshaped into ThreadsResponse JSON; if that
        /// reshape fails, the result is null and the fallback is not tried.
        /// </summary>
        public static async Task<string> GetThreadsListJson(string username, string password)
        {
            // Returns null without a request when SiteEnabled is false, which leads straight to
            // the fallback.
            var siteJson = await SiteChatThreadsJson(username);
            if (!string.IsNullOrEmpty(siteJson) && SiteResponseOk(siteJson))
                return SiteThreadsToLauncherJson(siteJson);

            // Fallback form for the app URL, reached when the site is disabled, returns nothing,
            // or does not report ok.
            var post = new Dictionary<string, string>
            {
                { "type", "chat_threads_list" },
                { "user", username ?? string.Empty },
                { "pass", password ?? string.Empty }
            };
            return await WebTool.GetStringFromPOST(Config.AppUrl, post, 60);
        }

        /// <summary>
        /// Site-first message fetch; on success the site reply is re-wrapped as
        /// ChatMessagesResponse JSON, keeping its ThreadId.
        /// </summary>
        public static async Task<string> GetThreadMessagesJson(string username, string password, long threadId, long sinceId, int limit)
        {
            var siteJson = await SiteChatMessagesJson(username, threadId, sinceId, limit);
            if (!string.IsNullOrEmpty(siteJson) && SiteResponseOk(siteJson))
                return SiteMessagesToLauncherJson(siteJson);

            // Fallback form repeats the paging arguments as decimal strings.
            var post = new Dictionary<string, string>
            {
                { "type", "chat_thread_messages" },
                { "user", username ?? string.Empty },
                { "pass", password ?? string.Empty },
                { "thread_id", threadId.ToString() },
                { "since_id", sinceId.ToString() },
                { "limit", limit.ToString() }
            };
            return await WebTool.GetStringFromPOST(Config.AppUrl, post, 60);
        }

        /// <summary>
        /// Convenience overload that sends without attachments.
        /// </summary>
        public static async Task<string> SendToThreadJson(string username, string password, long threadId, string body)
            => await SendToThreadJson(username, password, threadId, body, null);

        /// <summary>
        /// Attachments reach only the site endpoint: the fallback form below has no attachments
        /// field, so a fallback send carries the text body alone.
        /// </summary>
        public static async Task<string> SendToThreadJson(string username, string password, long threadId, string body, List<ChatAttachment>? attachments)
        {
            string? attachmentsJson = null;
            // A null or empty list leaves attachmentsJson null, and SiteChatSendJson then omits
            // the field entirely.
            if (attachments != null && attachments.Count > 0)
                attachmentsJson = JsonConvert.SerializeObject(attachments);

            var siteJson = await SiteChatSendJson(username, threadId, body, attachmentsJson);
            // The site send reply is returned as-is, without reshaping, and is read by
            // ChatSendResponse.FromJson.
            if (!string.IsNullOrEmpty(siteJson) && SiteResponseOk(siteJson))
                return siteJson;

            // Fallback form for the app URL, reached when the site send is not reported ok.
            var post = new Dictionary<string, string>
            {
                { "type", "chat_thread_send" },
                { "user", username ?? string.Empty },
                { "pass", password ?? string.Empty },
                { "thread_id", threadId.ToString() },
                { "body", body ?? string.Empty }
            };
            return await WebTool.GetStringFromPOST(Config.AppUrl, post, 60);
        }

        /// <summary>Загрузить вложение на сайт (multipart → {SiteChatBaseUrl}/upload).</summary>
        public static async Task<string> UploadAttachmentJson(string username, long threadId, string filePath)
            => await SiteChatUploadJson(username, threadId, filePath);

        /// <summary>
        /// Site-first profile: on success, canPost and denyReason from the outer site reply are
        /// folded into the profile JSON before it is returned.
        /// </summary>
        public static async Task<string> GetSelfProfileJson(string username, string password)
        {
            var siteJson = await SiteChatSelfJson(username);
            if (!string.IsNullOrEmpty(siteJson) && SiteResponseOk(siteJson))
                return SiteSelfToLauncherProfileJson(siteJson);

            var post = new Dictionary<string, string>
            {
                { "type", "chat_self_profile" },
                { "user", username ?? string.Empty },
                { "pass", password ?? string.Empty }
            };
            return await WebTool.GetStringFromPOST(Config.AppUrl, post, 60);
        }

        /// <summary>
        /// Пакет user_id → Profile для подсветки ников.
        /// Ответ: JSON-объект ключ = string(userId), значение = Profile или null.
        /// </summary>
        public static async Task<string> GetUserProfilesJson(IEnumerable<long> userIds)
        {
            // Ids become a comma list, for example [5, 12, 40] gives "5,12,40"; a null or empty
            // sequence sends an empty string.
            var idsCsv = userIds == null ? string.Empty : string.Join(",", userIds);
            // This lookup sends no user or pass fields and always goes to the app URL.
            var post = new Dictionary<string, string>
            {
                { "type", "chat_user_profiles" },
                { "user_ids", idsCsv }
            };
            return await WebTool.GetStringFromPOST(Config.AppUrl, post, 60);
        }

        /// <summary>
        /// Site-first search whose site reply is returned unchanged; null user and query values are
        /// sent as empty strings on both paths.
        /// </summary>
        public static async Task<string> SearchCharactersJson(string username, string password, string query)
        {
            var siteJson = await SiteChatSearchJson(username, query);
            if (!string.IsNullOrEmpty(siteJson) && SiteResponseOk(siteJson))
                return siteJson;

            var post = new Dictionary<string, string>
            {
                { "type", "chat_search_chars" },
                { "user", username ?? string.Empty },
                { "pass", password ?? string.Empty },
                { "query", query ?? string.Empty }
            };
            return await WebTool.GetStringFromPOST(Config.AppUrl, post, 60);
        }

        /// <summary>
        /// Site-first DM open; the site reply is returned unchanged and read by
        /// DmOpenResponse.FromJson.
        /// </summary>
        public static async Task<string> OpenDmJson(string username, string password, long peerUserId)
        {
            var siteJson = await SiteChatDmOpenJson(username, peerUserId);
            if (!string.IsNullOrEmpty(siteJson) && SiteResponseOk(siteJson))
                return siteJson;

            var post = new Dictionary<string, string>
            {
                { "type", "chat_dm_open" },
                { "user", username ?? string.Empty },
                { "pass", password ?? string.Empty },
                { "peer_user_id", peerUserId.ToString() }
            };
            return await WebTool.GetStringFromPOST(Config.AppUrl, post, 60);
        }

        /// <summary>
        /// Site-first notification panel; the site reply is returned unchanged and read by
        /// NotificationsPanelResponse.FromJson.
        /// </summary>
        public static async Task<string> GetNotificationsPanelJson(string username, string password)
        {
            var siteJson = await SiteChatNotificationsJson(username);
            if (!string.IsNullOrEmpty(siteJson) && SiteResponseOk(siteJson))
                return siteJson;

            var post = new Dictionary<string, string>
            {
                { "type", "chat_notifications_panel" },
                { "user", username ?? string.Empty },
                { "pass", password ?? string.Empty }
            };
            return await WebTool.GetStringFromPOST(Config.AppUrl, post, 60);
        }

        /// <summary>
        /// Site-first clear, using a POST on the site side and the app URL form as fallback.
        /// </summary>
        public static async Task<string> ClearNotificationsJson(string username, string password)
        {
            var siteJson = await SiteChatNotificationsClearJson(username);
            if (!string.IsNullOrEmpty(siteJson) && SiteResponseOk(siteJson))
                return siteJson;

            var post = new Dictionary<string, string>
            {
                { "type", "chat_notifications_clear" },
                { "user", username ?? string.Empty },
                { "pass", password ?? string.Empty }
            };
            return await WebTool.GetStringFromPOST(Config.AppUrl, post, 60);
        }

        /// <summary>
        /// Главный персонаж лаунчера на сайте, GET с ?email=.
        /// </summary>
        public static async Task<string> GetSiteMainCharacterByEmailJson(string email)
        {
            // Returns null with no request when the email is empty or the site chat URL is not
            // configured.
            if (string.IsNullOrEmpty(email) || !SiteEnabled)
                return null;
            // The email is escaped as a data string, so for example a+b@x is sent as a%2Bb%40x.
            return await WebTool.GetStringFromGET(
                Config.SiteMainCharacterUrl + "?email=" + Uri.EscapeDataString(email),
                AuthSession.Password, 30);
        }

        /// <summary>
        /// Главный персонаж лаунчера по игровому аккаунту и серверу.
        /// </summary>
        public static async Task<string> GetSiteMainCharacterByGameAccountJson(int gameAccountId, int serverId)
        {
            // Both ids must be positive, otherwise the result is null and no request is made.
            if (!SiteEnabled || gameAccountId <= 0 || serverId <= 0)
                return null;
            // The ints are appended unescaped, for example account 7 and server 2 give
            // ?game_account_id=7&server_id=2.
            return await WebTool.GetStringFromGET(
                Config.SiteMainCharacterUrl + "?game_account_id=" + gameAccountId + "&server_id=" + serverId,
                AuthSession.Password, 30);
        }

        /// <summary>
        /// True only when Config.SiteChatBaseUrl is non-empty; every site method returns null when
        /// it is false, which sends the site-first wrappers to their fallbacks.
        /// </summary>
        private static bool SiteEnabled => !string.IsNullOrEmpty(Config.SiteChatBaseUrl);

        /// <summary>
        /// Site only: a null site reply is turned into an empty string, so FromJson returns Ok
        /// false with an empty list.
        /// </summary>
        public static async Task<FriendsResponse> GetFriends(string username, string password)
        {
            var siteJson = await SiteChatFriendsJson(username);
            return FriendsResponse.FromJson(siteJson ?? string.Empty);
        }

        /// <summary>
        /// Site only; a missing reply gives Ok false with a zero count.
        /// </summary>
        public static async Task<FriendRequestsResponse> GetFriendRequestsCount(string username, string password)
        {
            var siteJson = await SiteChatFriendRequestsJson(username);
            return FriendRequestsResponse.FromJson(siteJson ?? string.Empty);
        }

        /// <summary>
        /// Decides between a site reply and the fallback: true only when a top-level "ok" key holds
        /// the boolean true or the string "true" in any letter case, or "1".
        /// </summary>
        private static bool SiteResponseOk(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return false;
            try
            {
                // A top-level array or invalid JSON throws here and is caught below as false.
                var o = JsonConvert.DeserializeObject<Dictionary<string, object>>(json, Converter.Settings);
                if (o == null)
                    return false;
                if (!o.TryGetValue("ok", out var okVal))
                    return false;
                // A JSON boolean arrives as bool, so {"ok":true} returns true and {"ok":false}
                // returns false.
                if (okVal is bool b)
                    return b;
                // A JSON number is not a string, so {"ok":1} returns false while {"ok":"1"}
                // returns true.
                if (okVal is string s)
                    return string.Equals(s, "true", StringComparison.OrdinalIgnoreCase) || s == "1";
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Site thread list: the login is escaped into the query and AuthSession.Password is handed
        /// to WebTool with the URL.
        /// </summary>
        public static async Task<string> SiteChatThreadsJson(string username)
        {
            if (!SiteEnabled)
                return null;
            return await WebTool.GetStringFromGET(
                Config.SiteChatBaseUrl + "/threads?login=" + Uri.EscapeDataString(username ?? string.Empty),
                AuthSession.Password, 30);
        }

        /// <summary>
        /// Only the login is escaped; the numeric ids and limit are appended as their decimal text.
        /// </summary>
        public static async Task<string> SiteChatMessagesJson(string username, long threadId, long sinceId, int limit)
        {
            if (!SiteEnabled)
                return null;
            return await WebTool.GetStringFromGET(
                Config.SiteChatBaseUrl + "/messages?login=" + Uri.EscapeDataString(username ?? string.Empty)
                + "&thread_id=" + threadId
                + "&since_id=" + sinceId
                + "&limit=" + limit,
                AuthSession.Password, 30);
        }

        /// <summary>
        /// Overload that sends without an attachments field.
        /// </summary>
        public static async Task<string> SiteChatSendJson(string username, long threadId, string body)
            => await SiteChatSendJson(username, threadId, body, null);

        /// <summary>
        /// Posts the message to the site /send endpoint through WebTool.PostFormToSiteWithToken.
        /// </summary>
        public static async Task<string> SiteChatSendJson(string username, long threadId, string body, string? attachmentsJson)
        {
            if (!SiteEnabled)
                return null;
            var form = new Dictionary<string, string>
            {
                { "login", username ?? string.Empty },
                { "thread_id", threadId.ToString() },
                { "body", body ?? string.Empty }
            };
            // The attachments key is added only for non-empty JSON, so text-only sends post just
            // login, thread_id and body.
            if (!string.IsNullOrEmpty(attachmentsJson))
                form["attachments"] = attachmentsJson;
            return await WebTool.PostFormToSiteWithToken(
                Config.SiteChatBaseUrl + "/send",
                form,
                AuthSession.Password, 30);
        }

        /// <summary>
        /// Multipart upload of the file at filePath together with the login.
        /// </summary>
        public static async Task<string?> SiteChatUploadJson(string username, long threadId, string filePath)
        {
            if (!SiteEnabled)
                return null;
            var fields = new Dictionary<string, string>
            {
                { "login", username ?? string.Empty }
            };
            // A threadId of 0 or less leaves thread_id out of the form entirely.
            if (threadId > 0)
                fields["thread_id"] = threadId.ToString();
            // Passes 60 as the last argument, the same value as the app URL calls and twice the 30
            // used by the other site calls.
            return await WebTool.PostFileToSiteWithToken(
                Config.SiteChatBaseUrl + "/upload",
                filePath, fields,
                AuthSession.Password, 60);
        }

        /// <summary>
        /// Raw site self reply, reshaped afterwards by SiteSelfToLauncherProfileJson.
        /// </summary>
        public static async Task<string> SiteChatSelfJson(string username)
        {
            if (!SiteEnabled)
                return null;
            return await WebTool.GetStringFromGET(
                Config.SiteChatBaseUrl + "/self?login=" + Uri.EscapeDataString(username ?? string.Empty),
                AuthSession.Password, 30);
        }

        /// <summary>
        /// Raw site notification panel, returned unchanged by GetNotificationsPanelJson.
        /// </summary>
        public static async Task<string> SiteChatNotificationsJson(string username)
        {
            if (!SiteEnabled)
                return null;
            return await WebTool.GetStringFromGET(
                Config.SiteChatBaseUrl + "/notifications?login=" + Uri.EscapeDataString(username ?? string.Empty),
                AuthSession.Password, 30);
        }

        /// <summary>
        /// Clearing uses a POST with only the login in the form.
        /// </summary>
        public static async Task<string> SiteChatNotificationsClearJson(string username)
        {
            if (!SiteEnabled)
                return null;
            var form = new Dictionary<string, string>
            {
                { "login", username ?? string.Empty }
            };
            return await WebTool.PostFormToSiteWithToken(
                Config.SiteChatBaseUrl + "/notifications/clear",
                form,
                AuthSession.Password, 30);
        }

        /// <summary>
        /// Both the login and the query are escaped, so spaces and symbols in a character name
        /// survive in the URL.
        /// </summary>
        public static async Task<string> SiteChatSearchJson(string username, string query)
        {
            if (!SiteEnabled)
                return null;
            return await WebTool.GetStringFromGET(
                Config.SiteChatBaseUrl + "/search-chars?login=" + Uri.EscapeDataString(username ?? string.Empty)
                + "&query=" + Uri.EscapeDataString(query ?? string.Empty),
                AuthSession.Password, 30);
        }

        /// <summary>
        /// Posts the login and the peer id to the site /dm-open endpoint.
        /// </summary>
        public static async Task<string> SiteChatDmOpenJson(string username, long peerUserId)
        {
            if (!SiteEnabled)
                return null;
            var form = new Dictionary<string, string>
            {
                { "login", username ?? string.Empty },
                { "peer_user_id", peerUserId.ToString() }
            };
            return await WebTool.PostFormToSiteWithToken(
                Config.SiteChatBaseUrl + "/dm-open",
                form,
                AuthSession.Password, 30);
        }

        /// <summary>
        /// Raw site friend list, consumed by GetFriends.
        /// </summary>
        public static async Task<string> SiteChatFriendsJson(string username)
        {
            if (!SiteEnabled)
                return null;
            return await WebTool.GetStringFromGET(
                Config.SiteChatBaseUrl + "/friends?login=" + Uri.EscapeDataString(username ?? string.Empty),
                AuthSession.Password, 30);
        }

        /// <summary>
        /// Raw site friend request count, consumed by GetFriendRequestsCount.
        /// </summary>
        public static async Task<string> SiteChatFriendRequestsJson(string username)
        {
            if (!SiteEnabled)
                return null;
            return await WebTool.GetStringFromGET(
                Config.SiteChatBaseUrl + "/friend-requests?login=" + Uri.EscapeDataString(username ?? string.Empty),
                AuthSession.Password, 30);
        }

        // --- Голосование за серверы ---

        public static async Task<string> GetSiteVotingListJson(string username)
        {
            // Gated by SiteEnabled, which checks the chat base URL, while the request itself goes
            // to Config.SiteVotingBaseUrl.
            if (!SiteEnabled)
                return null;
            return await WebTool.GetStringFromGET(
                Config.SiteVotingBaseUrl + "/list?login=" + Uri.EscapeDataString(username ?? string.Empty),
                AuthSession.Password, 30);
        }

        /// <summary>
        /// Server list for voting; the request carries no login.
        /// </summary>
        public static async Task<string> GetSiteVotingServersJson()
        {
            if (!SiteEnabled)
                return null;
            return await WebTool.GetStringFromGET(
                Config.SiteVotingBaseUrl + "/servers",
                AuthSession.Password, 30);
        }

        /// <summary>
        /// A serverId of 0 (the default) or less omits server_id from the form.
        /// </summary>
        public static async Task<string> StartSiteVotingJson(string username, string platformName, int serverId = 0)
        {
            if (!SiteEnabled)
                return null;
            var form = new Dictionary<string, string>
            {
                { "login", username ?? string.Empty },
                { "name", platformName ?? string.Empty }
            };
            if (serverId > 0)
                form["server_id"] = serverId.ToString();
            return await WebTool.PostFormToSiteWithToken(
                Config.SiteVotingBaseUrl + "/start",
                form,
                AuthSession.Password, 30);
        }

        /// <summary>
        /// Copies each site row field by field into Thread; it returns null when the reply has no
        /// threads array or when anything throws, and the caller then returns that null.
        /// </summary>
        private static string SiteThreadsToLauncherJson(string siteJson)
        {
            try
            {
                var site = JsonConvert.DeserializeObject<SiteThreadsResponse>(siteJson, Converter.Settings);
                if (site?.Threads == null)
                    return null;
                // Rows keep the site's order, and nothing is filtered or sorted here.
                var threads = new List<Thread>();
                foreach (var row in site.Threads)
                {
                    var t = new Thread
                    {
                        Id = row.Id,
                        Type = row.Type,
                        Slug = row.Slug,
                        Title = row.Title,
                        AvatarUrl = row.AvatarUrl,
                        UpdatedAt = row.UpdatedAt,
                        Unread = row.Unread,
                        Muted = row.Muted,
                        Snippet = row.Snippet,
                        SnippetLead = row.SnippetLead,
                        SnippetLeadColor = row.SnippetLeadColor,
                        Time = row.Time,
                        DmPeerUserId = row.DmPeerUserId
                    };
                    // For example, a row with snippet "hi", lead "Ann" and UpdatedAt 500 gets Last
                    // with Body "hi", UserName "Ann" and Ts 500; a row with both fields empty
                    // keeps Last null.
                    if (!string.IsNullOrEmpty(row.Snippet) || !string.IsNullOrEmpty(row.SnippetLead))
                    {
                        t.Last = new ChatMessage
                        {
                            Body = row.Snippet ?? string.Empty,
                            UserName = row.SnippetLead ?? string.Empty,
                            UserColor = row.SnippetLeadColor,
                            Ts = row.UpdatedAt
                        };
                    }
                    threads.Add(t);
                }
                var wrapped = new ThreadsResponse { Threads = threads };
                // Serialized with JsonConvert defaults, so the JsonProperty names are written and
                // ThreadsResponse.FromJson reads the result back.
                return JsonConvert.SerializeObject(wrapped);
            }
            catch { return null; }
        }

        /// <summary>
        /// Re-wraps the site messages as ChatMessagesResponse; a missing messages array becomes an
        /// empty list, so a parsed reply always serializes with a list.
        /// </summary>
        private static string SiteMessagesToLauncherJson(string siteJson)
        {
            try
            {
                var site = JsonConvert.DeserializeObject<SiteMessagesResponse>(siteJson, Converter.Settings);
                if (site == null)
                    return null;
                var wrapped = new ChatMessagesResponse
                {
                    Messages = site.Messages ?? new List<ChatMessage>(),
                    ThreadId = site.ThreadId
                };
                return JsonConvert.SerializeObject(wrapped);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the inner profile with the top-level posting flags copied in, or null when the
        /// profile is missing or parsing throws.
        /// </summary>
        private static string SiteSelfToLauncherProfileJson(string siteJson)
        {
            try
            {
                var site = JsonConvert.DeserializeObject<SiteSelfResponse>(siteJson, Converter.Settings);
                if (site?.Profile == null)
                    return null;
                // Overwrites any canPost inside the profile with the outer value, which itself
                // defaults to true when the site omits it.
                site.Profile.CanPost = site.CanPost;
                site.Profile.DenyReason = site.DenyReason;
                return JsonConvert.SerializeObject(site.Profile);
            }
            catch { return null; }
        }
    }
}
