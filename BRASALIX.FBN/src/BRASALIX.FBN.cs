/*
 * Sends one push notification (title, body, optional image and data) to a list of device tokens
 * through Firebase Cloud Messaging. It reads a per-franchise credential file, creates the default
 * Firebase app on first use, builds one message per token and sends them in batches of 500.
 */
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BRASALIX.FBN
{
    public static class Notifiy
    {
        public static async Task SendAsync(string Title, string Body, string ImageURL, Dictionary<string, string> SendData, List<string> Tokens, string franchiseName)
        {
            var path = AppDomain.CurrentDomain.BaseDirectory;
            // A base directory without "bin" in its path gets "bin" appended, so the key is always
            // looked up beneath a bin folder.
            path = path.Contains("bin") ? path : Path.Combine(path, "bin");
            var keypath = Path.Combine(path, "FireBaseSDK", $"{franchiseName}_SDK.json");
            // With no key file for this franchise, nothing is sent and no error is raised.
            if (!File.Exists(keypath))
            {
                return;
            }

            // The default app is created only once per process, so later calls reuse the first
            // credential even for another franchiseName.
            if (FirebaseMessaging.DefaultInstance == null)
            {
                FirebaseApp.Create(new AppOptions()
                {
                    Credential = GoogleCredential.FromFile(keypath)
                });
            }

            var notification = new Notification()
            {
                Title = Title,
                Body = Body,
                ImageUrl = !string.IsNullOrEmpty(ImageURL) ? ImageURL : null,
            };
            List<Message> messageList = new List<Message>();
            foreach (var token in Tokens)
            {
                Message msg = new Message()
                {
                    Token = token,
                    Notification = notification,
                    Data = SendData,
                    Apns = new ApnsConfig()
                    {
                        Aps = new Aps()
                        {
                            Badge = 15
                        }
                    }
                };

                messageList.Add(msg);
            }

            var recordPerBatch = 500;
            var total = 0;
            var batch = 1;


            while (total < messageList.Count)
            {
                // Batch n takes messages (n-1)*500 up to n*500-1, so 1200 tokens give batches of
                // 500, 500 and 200.
                var subMessages = messageList.Skip((batch - 1) * recordPerBatch).Take(recordPerBatch).ToList();

                await FirebaseMessaging.DefaultInstance.SendEachAsync(subMessages).ConfigureAwait(true);

                // The last short batch still pushes total past Count and ends the loop, and an
                // empty Tokens list sends nothing.
                total += recordPerBatch;
                batch++;
            }
        }

    }
}
