/*
 * Maps a JSON body holding a subscription with an endpoint, an expiration time, and auth and
 * p256dh keys. PushService.SendMessage reads the endpoint and both keys from it to build the push
 * target.
 */
using Newtonsoft.Json;

namespace QuaraNo.Common.Push
{
    public class ChromeSubscriptionModel
    {
        [JsonProperty("subscription")]
        public SubscriptionModel? Subscription { get; set; }
        
        public class SubscriptionModel
        {
            [JsonProperty("endpoint")]
            public string? Endpoint { get; set; }
            [JsonProperty("expirationTime")]
            public string? ExpirationTime { get; set; }
            [JsonProperty("keys")]
            public KeysModel? Keys { get; set; }

            public class KeysModel
            {
                [JsonProperty("auth")]
                public string? Auth { get; set; }
                [JsonProperty("p256dh")]
                public string? p256dh { get; set; }
            }
        }
    }
}
