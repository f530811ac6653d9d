/*
 * Registers a browser push subscription as a device row, detaches it from its account, and sends
 * Web Push notifications through WebPushClient. Registration upserts by endpoint inside one unit
 * of work. Unregistering updates matching rows in place without loading them. Both send overloads
 * wrap the target in a PushSubscription and pass the VAPID details as options.
 */
using System;
using System.Collections.Generic;
using WebPush;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Common.Push
{
    public class PushService : IPushService
    {
        public virtual PushDeviceEntity RegisterDevice(EndpointSubscriptionModel subscription, uint? fkSession, uint fkAccount)
        {
            if (subscription == null) throw new NullReferenceException();

            using (var uow = EntityHelper.Create())
            {
                // Endpoint is the lookup key, so registering a known endpoint again, for example
                // with new keys or another account, updates that row instead of adding one.
                var dev = uow.FetchEntity<PushDeviceEntity>(PushDeviceFields.Endpoint == subscription.Endpoint);
                if (dev == null)
                {
                    dev = new PushDeviceEntity();
                    dev.Endpoint = subscription.Endpoint;
                }

                dev.p256dh = subscription.p256dh;
                dev.auth = subscription.auth;
                dev.FkAccount = fkAccount;
                dev.FkSession = fkSession;
                // Saves and stamps DateModified only when the entity reports IsDirty after the
                // assignments above, so an unchanged re-registration writes nothing.
                if (dev.IsDirty)
                {
                    dev.DateModified = DateTime.Now;
                    dev.Save(uow);
                }

                return dev;
            }
        }

        public virtual bool UnregisterAccountDevice(string device)
        {
            using (var uow = EntityHelper.Create())
            {
                // Writes null into FkAccount and FkSession on rows whose Endpoint equals device,
                // and returns true only if the reported count is above zero, so an unknown
                // endpoint gives false.
                return uow.UpdateDirect<PushDeviceEntity>(new PushDeviceEntity() { FkAccount = null, FkSession = null }, PushDeviceFields.Endpoint == device) > 0;
            }
        }


        public virtual VapidDetails GenerateVapidKeys()
        {
            return VapidHelper.GenerateVapidKeys();
        }

        public virtual void SendMessage(ChromeSubscriptionModel subscription, VapidDetails vapid, string message)
        {
            var sub = new PushSubscription(subscription.Subscription.Endpoint, subscription.Subscription.Keys.p256dh, subscription.Subscription.Keys.Auth);
            // The VAPID keys reach WebPushClient through this options dictionary under the
            // vapidDetails key.
            var vapidAuth = new Dictionary<string, object>()
            {
                { "vapidDetails", vapid }
            };

            using (var client = new WebPushClient()) client.SendNotification(sub, message, vapidAuth);
        }

        public virtual void SendMessage(string endpoint, string p256dh, string auth, VapidDetails vapid, string message)
        {
            var sub = new PushSubscription(endpoint, p256dh, auth);
            var vapidAuth = new Dictionary<string, object>()
            {
                { "vapidDetails", vapid }
            };

            using (var client = new WebPushClient()) client.SendNotification(sub, message, vapidAuth);
        }
    }
}
