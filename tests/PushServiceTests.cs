/*
 * Integration tests of PushService. Registering and unregistering are checked by reading the row
 * back through UnitOfWork with an endpoint filter. Sending is checked against a local
 * PushServiceStandIn by inspecting the request it recorded. Endpoints and keys come from new
 * GUIDs, so rows kept in the shared database from earlier runs don't collide with a test's own.
 * The delivery check reads /proc/net/tcp and tcp6, so it needs Linux.
 */
using System;
using Newtonsoft.Json;
using QuaraNo.Common.Push;
using QuaraNo.Orm.Entities;
using QuaraNo.Stubs;
using WebPush;
using Xunit;

namespace QuaraNo.Common.Push.Tests
{
    /// <summary>
    /// Runs against the MariaDB database that ORM_CONNECTION names (scripts/db.sh sets it).
    /// </summary>
    public class PushServiceTests
    {
        private readonly IPushService push = new PushService();

        private static EndpointSubscriptionModel NewSubscription()
        {
            return new EndpointSubscriptionModel { Endpoint = "https://push.test/" + Guid.NewGuid(), p256dh = "key-" + Guid.NewGuid(), auth = "auth-secret" };
        }

        private static PushDeviceEntity Stored(string endpoint)
        {
            using (var uow = EntityHelper.Create())
            {
                // PushDeviceFields.Endpoint == endpoint yields an EntityPredicate for FetchEntity,
                // which gives null when no row matches; the unit of work is disposed after the
                // single read.
                return uow.FetchEntity<PushDeviceEntity>(PushDeviceFields.Endpoint == endpoint);
            }
        }

        [Fact]
        public void RegisterDevice_InsertsThenReusesTheRowOfTheSameEndpoint()
        {
            var subscription = NewSubscription();
            var created = push.RegisterDevice(subscription, 7, 1);
            var row = Stored(subscription.Endpoint);
            Assert.Equal(created.Id, row.Id);
            Assert.Equal((subscription.p256dh, subscription.auth, (uint?)7, (uint?)1), (row.p256dh, row.auth, row.FkSession, row.FkAccount));

            // The same endpoint again, with no session and account 2, must keep the id and
            // overwrite both foreign keys, clearing the session.
            var claimed = push.RegisterDevice(subscription, null, 2);
            Assert.Equal(created.Id, claimed.Id);
            row = Stored(subscription.Endpoint);
            Assert.Equal((null, (uint?)2), (row.FkSession, row.FkAccount));

            // A save would set DateModified to DateTime.Now, which the stored, whole-second value can't equal.
            Assert.Equal(row.DateModified, push.RegisterDevice(subscription, null, 2).DateModified);

            // A null subscription is expected to surface as NullReferenceException, not as an
            // argument exception.
            Assert.Throws<NullReferenceException>(() => push.RegisterDevice(null, null, 1));
        }

        [Fact]
        public void UnregisterAccountDevice_NullsOnlyTheForeignKeys()
        {
            var subscription = NewSubscription();
            var id = push.RegisterDevice(subscription, 3, 4).Id;

            Assert.True(push.UnregisterAccountDevice(subscription.Endpoint));
            var row = Stored(subscription.Endpoint);
            Assert.Equal((id, subscription.p256dh, subscription.auth), (row.Id, row.p256dh, row.auth));
            Assert.Null(row.FkSession);
            Assert.Null(row.FkAccount);

            // An endpoint with no row gives false rather than throwing.
            Assert.False(push.UnregisterAccountDevice("https://push.test/unknown"));
        }

        [Fact]
        public void GenerateVapidKeys_GivesANewPairEachCall()
        {
            var first = push.GenerateVapidKeys();
            var second = push.GenerateVapidKeys();
            Assert.NotEqual(first.PublicKey, second.PublicKey);
            Assert.NotEqual(first.PrivateKey, second.PrivateKey);
        }

        [Fact]
        public void PushDeviceFieldAttribute_GivesTheFieldOfEachIndex_OrNull()
        {
            // Each defined index must map to the very PushDeviceFields instance held by the static
            // property of the same name, found by reflection.
            foreach (var index in Enum.GetValues<PushDeviceFieldIndex>())
            {
                var field = new PushDeviceFieldAttribute(index).Field;
                Assert.NotNull(field);
                Assert.Same(typeof(PushDeviceFields).GetProperty(index.ToString()).GetValue(null), field);
            }

            // 0 is not among the enum's values, else the loop would have required a field for it,
            // so it maps to null.
            Assert.Null(new PushDeviceFieldAttribute((PushDeviceFieldIndex)0).Field);
        }

        private VapidDetails Vapid()
        {
            var vapid = push.GenerateVapidKeys();
            vapid.Subject = "mailto:admin@example.com";
            return vapid;
        }

        private static void AssertDelivered(PushServiceStandIn pushService, string endpoint, VapidDetails vapid)
        {
            var received = Assert.Single(pushService.Messages);
            Assert.Equal(endpoint, received.Endpoint);
            // aesgcm is the older Web Push content encoding, which carries the sender's keys in
            // the Crypto-Key header; that is why the VAPID public key is sought there as
            // p256ecdsa.
            Assert.Equal("aesgcm", received.ContentEncoding);
            Assert.NotEmpty(received.Body);
            Assert.StartsWith("WebPush ", received.Authorization);
            Assert.Contains("p256ecdsa=" + vapid.PublicKey, received.CryptoKey);
            // The client's connection to the push service is closed once the message is sent.
            var open = ":" + new Uri(endpoint).Port.ToString("X4") + " 01 ";
            // Each line of these files gives the local and then the remote address, with the port
            // as four uppercase hex digits, followed by the state, where 01 means established. So
            // for port 8080 the text ":1F90 01 " matches only a socket whose remote port is the
            // push service's and that is still connected.
            Assert.DoesNotContain(open, System.IO.File.ReadAllText("/proc/net/tcp") + System.IO.File.ReadAllText("/proc/net/tcp6"));
        }

        [Fact]
        public void SendMessage_BySubscriptionJson_PostsTheEncryptedMessage()
        {
            using (var pushService = new PushServiceStandIn())
            {
                var subscription = JsonConvert.DeserializeObject<ChromeSubscriptionModel>(pushService.Subscribe());
                var vapid = Vapid();
                push.SendMessage(subscription, vapid, "hello");
                AssertDelivered(pushService, subscription.Subscription.Endpoint, vapid);
            }
        }

        [Fact]
        public void SendMessage_ByStoredDevice_PostsTheEncryptedMessage()
        {
            using (var pushService = new PushServiceStandIn())
            {
                var subscription = JsonConvert.DeserializeObject<ChromeSubscriptionModel>(pushService.Subscribe()).Subscription;
                // Registered under account 5 and read back, so the send below uses the endpoint
                // and keys as the database stores them.
                var device = push.RegisterDevice(new EndpointSubscriptionModel { Endpoint = subscription.Endpoint, p256dh = subscription.Keys.p256dh, auth = subscription.Keys.Auth }, null, 5);
                var stored = Stored(device.Endpoint);
                var vapid = Vapid();
                push.SendMessage(stored.Endpoint, stored.p256dh, stored.auth, vapid, "hello");
                AssertDelivered(pushService, subscription.Endpoint, vapid);
            }
        }

        [Fact]
        public void SendMessage_ToAnEndpointNeverHandedOut_ThrowsToTheCaller()
        {
            using (var pushService = new PushServiceStandIn())
            {
                var subscription = JsonConvert.DeserializeObject<ChromeSubscriptionModel>(pushService.Subscribe()).Subscription;
                // Appending -gone gives a path the local push service never handed out, so it
                // answers 410 and the send is expected to throw WebPushException carrying that
                // status.
                var error = Assert.Throws<WebPushException>(() => push.SendMessage(subscription.Endpoint + "-gone", subscription.Keys.p256dh, subscription.Keys.Auth, Vapid(), "hello"));
                Assert.Equal(System.Net.HttpStatusCode.Gone, error.StatusCode);
                // Nothing is queued, as the local push service records only POSTs to endpoints it
                // handed out.
                Assert.Empty(pushService.Messages);
            }
        }
    }
}
