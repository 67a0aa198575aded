/*
 * Base for stored items. Each item gets a fresh Guid Id and starts flagged to be saved, cached and
 * published. Equals and GetHashCode rest on Id alone. Clones are shallow member copies with State
 * reset to Default. UpdateState moves an item that is not IsNew to IsDirty once the subclass's
 * HasChanges reports edits.
 */
namespace Bluetooth.Dralelin
{
    using System;
    using System.Collections.Generic;
    using System.Timers;
    using System.Xml.Serialization;
    using System.Runtime.Serialization;
    using System.Xml.XPath;

    [DataContract]
    public abstract class BaseItem
    {
        [DataMember]
        public virtual Guid Id { get; set; }
        [DataMember]
        public virtual ItemStateEnum State { get; set; }
        [DataMember]
        public virtual bool MustSave { get; set; }
        [DataMember]
        public virtual bool MustCache { get; set; }
        [DataMember]
        public virtual bool MustPublish { get; set; }

        public BaseItem()
        {
            Id = Guid.NewGuid();
            this.MustSave = true;
            this.MustCache = true;
            this.MustPublish = true;
        }

        public virtual bool ForceWrite { get; set; } 

        public virtual T Clone<T>() where T : BaseItem
        {
            // The shallow copy keeps Id, so the clone Equals the original and shares every object
            // the original refers to.
            T clon = (T)this.MemberwiseClone();
            clon.ResetState();

            return clon;
        }

        public virtual BaseItem Clone()
        {
            BaseItem clon = (BaseItem)this.MemberwiseClone();
            clon.ResetState();

            return clon;
        }

        public override bool Equals(object obj)
        {
            // Null or any non-BaseItem gives false, and items of different subclasses that share
            // an Id count as equal.
            if (!(obj is BaseItem))
                return false;

            return this.Id == (obj as BaseItem).Id;
        }

        public override int GetHashCode()
        {
            // The hash comes from Id, as equality does.
            return this.Id.GetHashCode();
        }

        public virtual void ResetState()
        {
            this.State = ItemStateEnum.Default;
        }

        // Important! Only make use of this method after updating is confirmed by repository

        public virtual bool UpdateState()
        {
            // Default with changes becomes IsDirty and returns true. Default without changes
            // returns false. IsNew stays IsNew and returns true.
            if (this.State != ItemStateEnum.IsNew && this.HasChanges)
            {
                this.State = ItemStateEnum.IsDirty;
            }

            return this.State != ItemStateEnum.Default;
        }

        public abstract bool HasChanges { get; }


        public static List<Guid> ToListGuid<T>(List<T> list) where T : BaseItem
        {
            var result = new List<Guid>();
            foreach (T item in list)
            {
                result.Add(item.Id);
            }

            return result;
        }
    }
}
