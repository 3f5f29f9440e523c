using System.Web;

using System.Data.Entity.Validation;

namespace BRASALIX.Models
{
    public partial interface IUnitOfWork
    {
        /// <summary>
        /// get a repository by a type
        /// </summary>
        IRepository<T> RepoOf<T>() where T : class;

        /// <summary>
        /// Split across partial declarations. RepoOf returns IRepository&lt;T&gt;, while Repo
        /// returns T itself.
        /// </summary>
        void Commit();
    }

    public partial interface IUnitOfWork
    {
        /// <summary>
        /// get a repository by a type
        /// </summary>
        T Repo<T>() where T : class;
    }

}
