/*
 * Top-level program that drives IPushService against an in-process PushServiceStandIn and prints
 * each step. The VAPID pair is new on each run and gets its mailto Subject before any send. The
 * local push service's queue is read last, after both sends have returned.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using QuaraNo.Common.Push;
using QuaraNo.Stubs;

// The caller's part: two browsers subscribe, both are registered for account 1, each gets the
// message by a different SendMessage, and one is unregistered again.
using (var pushService = new PushServiceStandIn())
{
    // Command-line words joined by spaces form the message, so running with a b sends "a b"; with
    // no arguments it is "Hello".
    var message = args.Length > 0 ? string.Join(" ", args) : "Hello";
    IPushService push = new PushService();
    var vapid = push.GenerateVapidKeys();
    vapid.Subject = "mailto:admin@example.com";
    Console.WriteLine("VAPID public key: " + vapid.PublicKey);

    var first = JsonConvert.DeserializeObject<ChromeSubscriptionModel>(pushService.Subscribe());
    var second = JsonConvert.DeserializeObject<ChromeSubscriptionModel>(pushService.Subscribe());
    PushDeviceEntity Register(ChromeSubscriptionModel browser)
    {
        // Copies the browser's endpoint and both keys into the model RegisterDevice takes, with no
        // session and account 1.
        var device = push.RegisterDevice(new EndpointSubscriptionModel { Endpoint = browser.Subscription.Endpoint, p256dh = browser.Subscription.Keys.p256dh, auth = browser.Subscription.Keys.Auth }, null, 1);
        Console.WriteLine($"RegisterDevice: id {device.Id}, account {device.FkAccount}, endpoint {device.Endpoint}");
        return device;
    }

    Register(first);
    var stored = Register(second);
    push.SendMessage(first, vapid, message);
    Console.WriteLine("SendMessage by subscription JSON: done");
    push.SendMessage(stored.Endpoint, stored.p256dh, stored.auth, vapid, message);
    Console.WriteLine("SendMessage by stored device: done");
    Console.WriteLine("UnregisterAccountDevice: " + push.UnregisterAccountDevice(first.Subscription.Endpoint));

    foreach (var received in pushService.Messages)
    {
        // Only the scheme word before the first space of Authorization is printed, not the token
        // after it.
        Console.WriteLine($"Push service received at {received.Endpoint}: {received.ContentEncoding}, {received.Body.Length} bytes, Crypto-Key {received.CryptoKey}, Authorization {received.Authorization.Split(' ')[0]} (VAPID)");
    }
}
