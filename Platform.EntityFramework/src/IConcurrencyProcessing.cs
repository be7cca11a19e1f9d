using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework
{
    /// <summary>
    /// Platform Database Context Interface extended for Concurrency Processing in calling SaveChanges or SaveChangesAsync.
    /// </summary>
    public interface IConcurrencyProcessing
    {
        /// <summary>
        /// When SaveChanges or SaveChangesAsync are used to apply changes to the database, this method is called after SaveChanges is called to reset the state.
        /// It is usually used to clear the change tracker to reset the state.
        /// </summary>
        void StartSaving() { }
        
        /// <summary>
        /// When SaveChanges or SaveChangesAsync are used to apply changes to the database and a concurrency exception is thrown,
        /// this method is called to check if it should try again.
        /// </summary>
        /// <param name="ex">
        /// The exception thrown by the SaveChanges or SaveChangesAsync.
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token that can be used to cancel the operation.
        /// </param>
        /// <returns>
        /// If the task returns true then it will retry, and if it returns false then it will call the <see cref="ShouldRetry(DbUpdateConcurrencyException)"/> method to see if should retry synchronously.
        /// </returns>
        Task<bool> ShouldRetryAsync( DbUpdateConcurrencyException ex, CancellationToken cancellationToken) => Task.FromResult(ShouldRetry(ex));
        
        /// <summary>
        /// When SaveChanges or SaveChangesAsync are used to apply changes to the database and a concurrency exception is thrown,
        /// this method is called to check if it should try again.
        /// </summary>
        /// <param name="ex">
        /// The exception thrown by the SaveChanges or SaveChangesAsync.
        /// </param>
        /// <returns>
        /// If the function returns true then it will retry.
        /// If previously the <see cref="ShouldRetryAsync(DbUpdateConcurrencyException, CancellationToken)"/> function was called by SaveChangesAsync and it returned false, this method is called synchronously.
        /// </returns>
        bool ShouldRetry( DbUpdateConcurrencyException ex) => false;
    }
}
