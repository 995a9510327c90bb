/*
 * Maps a Table row with a Guid Id and a Name, and a DbContext that reaches those rows through
 * Tables using the connection named TestEntities.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace TSTest
{
    public class Table
    {
        private Guid id;
        public Guid Id
        {
            get { return id; }
            set { id = value; }
        }

        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
    }

    public class TestEntities : DbContext
    {
        public TestEntities()
            : base("name=TestEntities")
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Building the model from these classes by convention fails here with this exception,
            // so the model must come from elsewhere.
            throw new UnintentionalCodeFirstException();
        }

        private DbSet<Table> tables;
        public DbSet<Table> Tables { get { return tables; } set { tables = value; } }
    }
}
