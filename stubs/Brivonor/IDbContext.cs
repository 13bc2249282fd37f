// Stand-in for the maker's library BrivonorDbContextLibrary: only the members that BrideFen calls.
// EF Core's DbContext has both, so an app's context implements it by declaring `: DbContext, IDbContext`.
using Microsoft.EntityFrameworkCore;

namespace BrivonorDbContextLibrary;

public interface IDbContext
{
    DbSet<TEntity> Set<TEntity>() where TEntity : class;

    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
