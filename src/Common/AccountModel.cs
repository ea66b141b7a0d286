/*
 * Account data: a name and an active flag that may be null.
 */
namespace QuaraNo.Cms.Common
{
    public interface iAccountModel
    {
        string Name { get; }

        bool? IsActive { get; }
    }

    public class AccountModel : iAccountModel
    {
        public string Name { get; set; }

        public bool? IsActive { get; set; }
    }
}
