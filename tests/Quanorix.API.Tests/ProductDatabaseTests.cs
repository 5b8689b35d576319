/*
 * Checks ProductDatabase.Instance against fresh and sample SQLite files: opening a database in an
 * empty directory, attaching the PICPROD pic database again on reconnect, refusing a name with no
 * bundled copy, inserting, updating, reading and deleting a product row, and skipping a row whose
 * text does not parse. The instance is shared, so a test that connects elsewhere reconnects to the
 * sample databases with SampleProduct.Connect before it ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using Quanorix.API.Database;
using Quanorix.API.Hardware;
using Xunit;

namespace Quanorix.API.Tests
{
    public class ProductDatabaseTests
    {
        [Fact]
        public void OpensANewDatabaseFromTheBundledOneAndAttachesThePicDatabase()
        {
            string directory = SampleProduct.NewDirectory();
            try
            {
                // The new directory holds no Products.db, yet Connect succeeds and the tables
                // checked below exist and are empty; Other.db, which has no bundled copy, throws
                // instead.
                ProductDatabase.Instance.Connect(Path.Combine(directory, "Products.db"));
                ProductDatabase.Instance.Attach(DatabaseConnector.CheckOrCreateDatabase(Path.Combine(directory, "PicProducts.db")), "PICPROD");

                foreach (string table in new[] { "Products", "Targets", "TargetTracks", "PICPROD.PicProduct" })
                    Assert.Empty(ProductDatabase.Instance.Select("* FROM " + table).Rows);
            }
            finally
            {
                // Puts the shared instance back on the sample databases so later tests find their
                // rows.
                SampleProduct.Connect();
            }
        }

        [Fact]
        public void ReconnectingAttachesThePicDatabaseAgain()
        {
            // Connect inserts the sample rows only while SampleProduct.ID is 0, so repeated calls
            // add nothing; the collection and finalizer wait between them let finalizers of
            // earlier connections run before the next attach.
            for (int i = 0; i < 3; i++)
            {
                SampleProduct.Connect();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            // The two pic rows are AP9600-000000 and AP9601-000000, the ones SampleProduct.Connect
            // stores.
            Assert.Equal(2, ProductDatabase.Instance.Select("* FROM PICPROD.PicProduct").Rows.Count);
        }

        [Fact]
        public void AMissingDatabaseWithNoBundledCopyIsNotCreated()
        {
            string file = Path.Combine(SampleProduct.NewDirectory(), "Other.db");

            var e = Assert.Throws<Exception>(() => ProductDatabase.Instance.Connect(file));

            Assert.StartsWith("Database not found", e.Message);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void StoresAndEditsProductRecords()
        {
            SampleProduct.Connect();
            var db = ProductDatabase.Instance;
            var product = new Product.Product { Name = "PO_0003-000000", ProductFile = File.ReadAllText(SampleProduct.ProductFile) };

            product.ID = db.Insert(product);
            product.MemoryFile = File.ReadAllText(SampleProduct.MemoryFile);
            db.Update(product);

            var row = db.SelectFirst("* FROM Products WHERE ProductID=" + product.ID);
            // GetRowValue returns the given fallback for a column the row lacks.
            Assert.Equal(product.MemoryFile, DatabaseConnector.GetRowValue(row, "MemoryFile", ""));
            Assert.Equal("none", DatabaseConnector.GetRowValue(row, "NoSuchColumn", "none"));
            var loaded = db.GetProduct(product.ID);
            Assert.Equal("PO_0003-000000", loaded.Name);
            Assert.Equal(SampleProduct.Code, loaded.Code);
            // No limit text was stored for this record, and the loaded product has no sequence.
            Assert.Null(loaded.Sequence);

            db.Delete("Products WHERE ProductID=" + product.ID);
            Assert.Null(db.SelectFirst("* FROM Products WHERE ProductID=" + product.ID));
        }

        [Fact]
        public void AProductWhoseTextDoesNotParseIsSkippedAndLogged()
        {
            SampleProduct.Activate();
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try
            {
                Assert.Null(ProductDatabase.Instance.GetProduct(SampleProduct.BrokenID));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains("Product file should start with PRODUCT name", log.ToString());
            // The failed load leaves the product made active at the start of the test in place.
            Assert.Equal(SampleProduct.ID, EncoderManager.Instance.ActiveProduct.ID);
        }
    }
}
