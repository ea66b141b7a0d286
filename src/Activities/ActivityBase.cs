/*
 * Activities are job records kept in the entity store under a numeric id. The first Save gives an
 * activity a new id and, if it has none, the request's account, and then stores a copy.
 * CmsActivitiesService fetches by id and hands back another copy, so the caller's object and the
 * stored one stay separate objects. MemberwiseClone is shallow, so the copies share Account and
 * any other references.
 */
using QuaraNo.Cms.Common;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Activities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityLabelAttribute(string label) : Attribute
    {
        public string Label { get; } = label;
    }

    /// <summary>
    /// Kept in the entity store by id; a fetched activity is a copy, so changes show only once saved.
    /// </summary>
    public abstract class ActivityBase<T> where T : ActivityBase<T>
    {
        public uint? Id { get; set; }

        public int Progress { get; set; }

        public string Error { get; set; }

        public iAccountModel Account { get; set; }

        /// <summary>
        /// Opens its own entity helper for this one save and disposes it when the save returns.
        /// </summary>
        public bool Save(CmsRequestContext requestContext)
        {
            using var entityHelper = EntityHelper.Create();
            return Save(entityHelper, requestContext);
        }

        public bool Save(EntityHelper entityHelper, CmsRequestContext requestContext)
        {
            // Only the first save sets Id and defaults Account, so later saves keep both; an
            // Account set before the first save is not replaced.
            if (Id is null)
            {
                Id = entityHelper.NewId();
                Account ??= requestContext.Account;
            }

            // Stores a fresh copy, so changes made to this instance after the call reach the store
            // only on the next Save.
            entityHelper.Save(Id, Copy());
            return true;
        }

        /// <summary>
        /// The cast holds when a class passes itself as T, as TemporaryUploadedFileActivity does.
        /// </summary>
        internal T Copy() => (T)MemberwiseClone();
    }

    public interface ICmsActivitiesService
    {
        T FetchById<T>(uint? id) where T : ActivityBase<T>;

        T FetchById<T>(EntityHelper entityHelper, uint id) where T : ActivityBase<T>;
    }

    public class CmsActivitiesService : ICmsActivitiesService
    {
        public T FetchById<T>(uint? id) where T : ActivityBase<T>
        {
            // A null id gives null without opening a helper;
            // TemporaryUploadedFileModel.GetActivity passes null here when its key does not
            // decrypt.
            if (id is null) return null;
            using var entityHelper = EntityHelper.Create();
            return FetchById<T>(entityHelper, id.Value);
        }

        public T FetchById<T>(EntityHelper entityHelper, uint id) where T : ActivityBase<T>
        {
            // The ?. turns a missing entity into null instead of copying it.
            return entityHelper.Fetch<T>(id)?.Copy();
        }
    }
}
