/*
 * Exposes one shared ProductDatabase whose Connect first makes sure the file exists, copying a
 * template if needed, before opening it through the base connector.
 */
namespace Quanorix.API.Database
{

    public class ProductDatabase : DatabaseConnector
    {
        public static ProductDatabase Instance 
        { 
            get
            {
                return _instance;
            }
        }
        private ProductDatabase() : base() { }

        public void Connect(string fileName)
        {
            string dbPath = CheckOrCreateDatabase(fileName);
            base.Connect(dbPath);
        }
        private static readonly ProductDatabase _instance = new ProductDatabase();

    }
}
