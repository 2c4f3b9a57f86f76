/*
 * Example: signs in to the portal at the address given, then prints the chat threads and the
 * messages of the first one, with WebHandler's own texts.
 * Usage: WebHandlerExample.exe <portal, e.g. https://localhost:5443> <login> <password> [ru|en]
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using WebHandler;

namespace WebHandlerExample
{
    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: WebHandlerExample.exe <portal> <login> <password> [ru|en]");
                return 2;
            }
            Config.LauncherAPIUrl = args[0].TrimEnd('/') + "/api/launcher";
            AuthSession.Username = args[1];
            AuthSession.Password = args[2];
            Loc.CurrentLanguage = args.Length > 3 ? args[3] : "ru";

            string json = await ChatClass.GetThreadsListJson(AuthSession.Username, AuthSession.Password);
            if (json == null)
            {
                Console.WriteLine(Loc.Get("login_no_response"));
                return 1;
            }
            var threads = ChatClass.ThreadsResponse.FromJson(json).Threads;
            if (threads == null)
            {
                Console.WriteLine(Loc.Get("login_wrong_credentials"));
                return 1;
            }
            Console.WriteLine(Loc.Get("login_username_label") + ": " + AuthSession.Username);
            foreach (var thread in threads)
                Console.WriteLine("#" + thread.Id + " [" + thread.Type + "] " + thread.Title + " (" + thread.Unread + "): " + thread.Snippet);

            var first = threads.FirstOrDefault();
            if (first == null) return 0;
            var messages = ChatClass.ChatMessagesResponse.FromJson(
                await ChatClass.GetThreadMessagesJson(AuthSession.Username, AuthSession.Password, first.Id, 0, 20)).Messages;
            Console.WriteLine();
            Console.WriteLine("#" + first.Id + " " + first.Title);
            foreach (var message in messages)
                Console.WriteLine(DateTimeOffset.FromUnixTimeSeconds(message.Ts).ToString("yyyy-MM-dd HH:mm") + " " + message.UserName + ": " + message.Body);
            return 0;
        }
    }
}
