/*
 * Flat endpoint-and-keys input that RegisterDevice copies onto a stored device; all three members
 * are marked Required.
 */
using System.ComponentModel.DataAnnotations;

namespace QuaraNo.Common.Push
{
    public class EndpointSubscriptionModel
    {
        [Required]
        public string Endpoint { get; set; }
        [Required]
        public string p256dh { get; set; }
        [Required]
        public string auth { get; set; }
    }
}
