/*
 * Declares the contract for a context that keeps entries for entity objects: it looks up an entry
 * by entity, by key or by type and key, registers entities one at a time or in ranges, detaches
 * them, lists all entries or only changed ones, and accepts changes across the context. Most
 * operations come in a generic form and in an object form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Platform.Metadata;
using Platform.Metadata.Models;

namespace Platform.ChangeTracker
{
	/// <summary>
	/// Generic members require TEntity to be a reference type with a public parameterless
	/// constructor.
	/// </summary>
	public interface IEntityContext
	{
		IEntityEntry<TEntity> GetEntry<TEntity>(TEntity entity) where TEntity : class, new();

		/// <summary>
		/// The MaybeNullWhen(false) attribute tells callers that entry may be null whenever the
		/// method returns false.
		/// </summary>
		bool TryGetEntry<TEntity>(EntityKey key, [MaybeNullWhen(false)] out IEntityEntry<TEntity> entry) where TEntity : class, new();

		/// <summary>
		/// This form takes the entity type at run time for callers that have no compile-time
		/// TEntity.
		/// </summary>
		bool TryGetEntry(Type type, EntityKey key, [MaybeNullWhen(false)] out IEntityEntry entry);

		IEntityEntry<TEntity> Load<TEntity>(TEntity entity) where TEntity : class, new();

		IEntityEntry<TEntity> Attach<TEntity>(TEntity entity) where TEntity : class, new();

		IEntityEntry<TEntity> Add<TEntity>(TEntity entity) where TEntity : class, new();

		IEntityEntry<TEntity> Delete<TEntity>(TEntity entity) where TEntity : class, new();

		IEntityEntry Load(object entity);

		IEntityEntry Attach(object entity);

		IEntityEntry Add(object entity);

		IEntityEntry Delete(object entity);

		void Detach(object entity);

		IEnumerable<IEntityEntry<TEntity>> GetEntries<TEntity>() where TEntity : class, new();

		IEnumerable<IEntityEntry<TEntity>> GetChanges<TEntity>() where TEntity : class, new();

		IEnumerable<IEntityEntry> GetEntries();

		IEnumerable<IEntityEntry> GetChanges();

		/// <summary>
		/// The range methods return one entry per input entity, while DetachRange takes a
		/// non-generic IEnumerable and returns nothing.
		/// </summary>
		IEnumerable<IEntityEntry<TEntity>> AttachRange<TEntity>(IEnumerable<TEntity> entities) where TEntity : class, new();

		IEnumerable<IEntityEntry<TEntity>> LoadRange<TEntity>(IEnumerable<TEntity> entities) where TEntity : class, new();

		void DetachRange(IEnumerable entities);

		void AcceptChanges();
	}
}
