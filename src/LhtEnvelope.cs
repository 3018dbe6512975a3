/*
 * Wraps a data item envelope for storage under its DHT key. The constructor copies the key's first
 * element, the inner key, validity end, publish date and version from the content. TestValidity
 * then checks that the wrapped envelope is valid and that those copies still match it. The generic
 * subclass keeps the typed envelope and exposes it to the base as IDataItemEnvelope<DataItem>.
 */
using System;
using System.Runtime.Serialization.Json;





namespace Distropine
{
    public abstract class LhtEnvelope : IValidable
    {
        public abstract IDataItemEnvelope<DataItem> ContentDi { get; }


        /// <summary>
        /// Only element 0 of the content's key is kept.
        /// </summary>
        public long Key { get; private set; }
        public long InnerKey { get; private set; }
        public DateTime ValidTo { get; private set; }
        public DateTime PublishDate { get; private set; }
        public long Version { get; private set; }

        /// <summary>
        /// Do not serialize this member.
        /// </summary>
        public DateTime LastStoreRefresh { get; set; }


        public override int GetHashCode()
        {
            // The long XOR is truncated to its low 32 bits; for example, Key 5 and InnerKey 3 give
            // 6.
            return (int)(Key ^ InnerKey);
        }

        public LhtEnvelope(IDataItemEnvelope<DataItem> dienv)
        {
            if (dienv == null) throw new ArgumentNullException();
            // The base constructor reads dienv directly because ContentDi is still null here; the
            // subclass assigns Content only after this runs.
            Key          = dienv.Content.Key[0];
            InnerKey     = dienv.Content.InnerKey;
            LastStoreRefresh = DateTime.UtcNow;
            ValidTo      = dienv.Content.ValidTo;
            PublishDate = dienv.Content.PublishDate;
            Version      = dienv.Content.Version;
        }

        public Validity TestValidity()
        {
            try
            {
                if (ContentDi == null) return Validity.MissingData(true);
                var val = ContentDi.TestValidity();
                // The inner reason is kept in the message so the cause is not lost.
                if (!val.IsValid) return Validity.Error("Invalid LhtEnvelope object, inner dataitem envelope is not valid. Reason: [{0}].", val.Msg);
                var item = ContentDi.Content;
                // Each copy taken at construction must equal the content's current value; any
                // difference makes the envelope invalid.
                if (
                    Key       != item.Key[0] || 
                    InnerKey  != item.InnerKey    ||
                    Version   != item.Version     ||
                    ValidTo   != item.ValidTo     ||  
                    PublishDate != item.PublishDate)
                {
                    return Validity.Error("Some of LhtEnvelope fields is not consistent with inner dataitem envelope object.");
                }
                return Validity.Okey;
            }
            catch (Exception ex)
            {
                return Validity.Error("Unexpected error when checking LhtEnvelope object: [{0}].", ex);
            }
        }

        public override string ToString()
        {
            return string.Format("{0} [{1}]", GetType().Name, ContentDi.ToString());
        }
    }



    public class LhtEnvelope<T> : LhtEnvelope where T : DataItem
    {
        public IDataItemEnvelope<T> Content { get; private set; }

        public override IDataItemEnvelope<DataItem> ContentDi
        {
            // This compiles only because IDataItemEnvelope is covariant in T.
            get { return Content; }
        }


        public LhtEnvelope(IDataItemEnvelope<T> dienv)
            : base (dienv)
        {
            Content = dienv;
        }

    }
}
