/*
 * Defines three views of tracked entities: a single entry with its state, values, keys and edits;
 * a list of entries of one metadata entity; and a per-property view over that list. IEntityEntry
 * and IEntityEntryCollection extend IEditableObject, so edits can be grouped between BeginEdit and
 * EndEdit or dropped with CancelEdit. A typed entry adds expression-based access on top of the
 * untyped one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using Platform.Metadata;
using Platform.Metadata.Models;

namespace Platform.ChangeTracker
{
	public interface IEntityEntry : IEditableObject
	{
		IMetadataEntity Metadata { get; }

		EntityEntryState State { get; set; }

		object Entity { get; }

		bool IsEditing { get; }

		bool IsEdited { get; }

		void UndoPropertyEdit(IMetadataProperty property);
		void UndoNavigationEdit(MetadataNavigation navigation);

		/// <summary>
		/// The indexer reads and writes a value by property name.
		/// </summary>
		object this[string name] { get; set; }

		void AcceptChanges();

		object GetValue(string name);

		string GetText(string name);

		EntityKey GetPrimaryKey();

		EntityKey GetForeignKey(MetadataNavigation navigation);

		bool SetText(string name, string value);

		bool SetText(IMetadataProperty property, string value);

		bool SetValue(string name, object value);

		bool SetValue(IMetadataProperty property, object value);

		bool SetPrimaryKey(EntityKey key);

		/// <summary>
		/// Both key and entity default to null, so a caller may pass either one, both or neither.
		/// </summary>
		bool SetForeignKey(MetadataNavigation navigation, EntityKey key = null, object entity = null);

		bool HasChanges();

		bool HasChanges(IMetadataProperty property);

		bool HasEdits();

		bool HasEdits(IMetadataProperty property);
	}

	/// <summary>
	/// Because this interface extends IList&lt;IEntityEntry&gt;, the entries can be read, added and
	/// removed as a list.
	/// </summary>
	public interface IEntityEntryCollection : IEditableObject, IList<IEntityEntry>
	{
		IMetadataEntity Metadata { get; }

		IEntityEntryCollectionProperty this[string name] { get; }

		bool IsNew { get; }

		bool IsEmpty { get; }

		bool IsEditing { get; }

		bool IsMultipleEntities { get; }

		bool IsSingleEntity { get; }

		EntityKey[] GetKeys();

		bool HasChanges();

		bool HasChanges(IMetadataProperty property);

		bool HasEdits();

		bool HasEdits(IMetadataProperty property);

		void UndoPropertyEdit(IMetadataProperty property);
		void UndoNavigationEdit(MetadataNavigation navigation);
	}

	/// <summary>
	/// A property view across the entries of a collection, with a single Value and Text beside the
	/// Values and Texts arrays for more than one value.
	/// </summary>
	public interface IEntityEntryCollectionProperty
	{
		IMetadataProperty Metadata { get; }

		IEntityEntryCollection Entries { get; }

		bool IsReadOnly { get; }

		bool IsEmpty { get; }

		bool IsMultipleEntities { get; }

		bool IsMultipleValues { get; }

		bool IsSingleValue { get; }

		object[] Values { get; }

		string[] Texts { get; }

		object Value { get; set; }

		string Text { get; set; }

		bool HasChanges();

		bool HasEdits();

		void SetToDefaultValue();

		void UndoPropertyEdit();
	}

	/// <summary>
	/// TEntity Entity hides the base object Entity with the typed instance, and each Expression
	/// argument selects a member of TEntity to read or write.
	/// </summary>
	public interface IEntityEntry<TEntity> : IEntityEntry
		where TEntity : class, new()
	{
		TEntity Entity { get; }

		string GetText<TValue>(Expression<Func<TEntity, TValue>> property);

		TValue GetValue<TValue>(Expression<Func<TEntity, TValue>> property);

		bool SetText<TValue>(Expression<Func<TEntity, TValue>> property, string value);

		bool SetValue<TValue>(Expression<Func<TEntity, TValue>> property, TValue value);
	}
}
