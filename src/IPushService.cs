/*
 * Contract for storing push devices against accounts and sending Web Push messages. Both send
 * overloads need VapidDetails, which GenerateVapidKeys can produce.
 */
using WebPush;

namespace QuaraNo.Common.Push
{
    public interface IPushService
    {
        PushDeviceEntity RegisterDevice(EndpointSubscriptionModel subscription, uint? fkSession, uint fkAccount);
        bool UnregisterAccountDevice(string device);

        VapidDetails GenerateVapidKeys();

        void SendMessage(ChromeSubscriptionModel subscription, VapidDetails vapid, string message);
        void SendMessage(string endpoint, string p256dh, string auth, VapidDetails vapid, string message);
    }
}
