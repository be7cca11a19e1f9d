/*
 * Extends SQL Server's migrations SQL generator so that foreign keys get an update action. Keys
 * created with a new table are always set to cascade on update. Keys added afterwards take their
 * update action from their delete action. Each other override calls its base method with the same
 * arguments, so its output does not change.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.Win32;

namespace Platform.EntityFramework.Migrations
{
    public class PlatformMigrationSqlGenerator : SqlServerMigrationsSqlGenerator
    {
        public PlatformMigrationSqlGenerator(MigrationsSqlGeneratorDependencies dependencies, ICommandBatchPreparer commandBatchPreparer) : base(dependencies, commandBatchPreparer)
        {
        }

        /// <summary>
        /// This and the next four overrides pass their arguments straight to the base method.
        /// </summary>
        protected override void Generate(AddCheckConstraintOperation operation, IModel model, MigrationCommandListBuilder builder)
        {
            base.Generate(operation, model, builder);            
        }

        protected override void ForeignKeyAction(ReferentialAction referentialAction, MigrationCommandListBuilder builder)
        {
            base.ForeignKeyAction(referentialAction, builder);
        }

        protected override void CheckConstraint(AddCheckConstraintOperation operation, IModel model, MigrationCommandListBuilder builder)
        {
            base.CheckConstraint(operation, model, builder);
        }

        protected override void ColumnDefinition(AddColumnOperation operation, IModel model, MigrationCommandListBuilder builder)
        {
            base.ColumnDefinition(operation, model, builder);
        }

        protected override void ColumnDefinition(string? schema, string table, string name, ColumnOperation operation, IModel? model, MigrationCommandListBuilder builder)
        {
            base.ColumnDefinition(schema, table, name, operation, model, builder);
        }

        protected override void CreateTableForeignKeys(CreateTableOperation operation, IModel model, MigrationCommandListBuilder builder)
        {
            foreach (var item in operation.ForeignKeys)
            {
                // Overwrites any update action set in the model, before the base writes the
                // constraints. The operation object itself is changed.
                item.OnUpdate = ReferentialAction.Cascade;
            }

            base.CreateTableForeignKeys(operation, model, builder);
        }

        protected override void Generate(AddForeignKeyOperation operation, IModel model, MigrationCommandListBuilder builder, bool terminate = true)
        {
            // Copies the delete action, so OnDelete Cascade yields ON UPDATE CASCADE and OnDelete
            // SetNull yields ON UPDATE SET NULL.
            operation.OnUpdate = operation.OnDelete;

            base.Generate(operation, model, builder, terminate);
        }
    }


}
