using Lanrera.Windows.Models;

namespace Lanrera.Windows.Repositories;

/// <summary>The linked accounts of the user store.</summary>
public interface IUserRepository
{
    /// <summary>
    /// Every lookup and change below addresses an account by its email.
    /// </summary>
    Task<IReadOnlyList<UserEntity>> ListAllAsync(CancellationToken ct = default);
    Task<UserEntity?> GetAsync(string email, CancellationToken ct = default);
    Task UpsertAsync(UserEntity user, CancellationToken ct = default);
    Task DeleteAsync(string email, CancellationToken ct = default);
    Task SetPrimaryAsync(string email, CancellationToken ct = default);
}
