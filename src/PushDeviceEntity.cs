/*
 * Stored push device row whose properties hold no fields of their own: each reads through GetValue
 * and writes through the EntityBase indexer, keyed by the matching PushDeviceFields entry.
 * RegisterDevice fills and saves it, and UnregisterAccountDevice clears its account and session
 * links.
 */
using System;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Common.Push
{
    public class PushDeviceEntity : EntityBase
    {
        public PushDeviceEntity()
            : base(PushDeviceFields.Table)
        {
        }

        public UInt32 Id
        {
            get { return GetValue<UInt32>(PushDeviceFields.Id.Field); }
            set { this[PushDeviceFields.Id.Field] = value; }
        }

        /// <summary>
        /// Lookup key: RegisterDevice finds an existing row by this value, and
        /// UnregisterAccountDevice matches rows on it.
        /// </summary>
        public String Endpoint
        {
            get { return GetValue<String>(PushDeviceFields.Endpoint.Field); }
            set { this[PushDeviceFields.Endpoint.Field] = value; }
        }

        public String p256dh
        {
            get { return GetValue<String>(PushDeviceFields.p256dh.Field); }
            set { this[PushDeviceFields.p256dh.Field] = value; }
        }

        public String auth
        {
            get { return GetValue<String>(PushDeviceFields.auth.Field); }
            set { this[PushDeviceFields.auth.Field] = value; }
        }

        public UInt32? FkSession
        {
            get { return GetValue<UInt32?>(PushDeviceFields.FkSession.Field); }
            set { this[PushDeviceFields.FkSession.Field] = value; }
        }

        /// <summary>
        /// Nulled together with FkSession when the device is unregistered, while the row itself
        /// stays.
        /// </summary>
        public UInt32? FkAccount
        {
            get { return GetValue<UInt32?>(PushDeviceFields.FkAccount.Field); }
            set { this[PushDeviceFields.FkAccount.Field] = value; }
        }

        public UInt32? Error
        {
            get { return GetValue<UInt32?>(PushDeviceFields.Error.Field); }
            set { this[PushDeviceFields.Error.Field] = value; }
        }

        /// <summary>
        /// Set to local DateTime.Now by RegisterDevice just before each save.
        /// </summary>
        public DateTime? DateModified
        {
            get { return GetValue<DateTime?>(PushDeviceFields.DateModified.Field); }
            set { this[PushDeviceFields.DateModified.Field] = value; }
        }
    }
}
