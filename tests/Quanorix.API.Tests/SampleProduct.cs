using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Quanorix.API.Database;
using Quanorix.API.Hardware;
using Quanorix.API.PicProduct;
using Quanorix.API.Product;

namespace Quanorix.API.Tests
{
    /// <summary>
    /// The sample product of Data/: PO_0001-000000, one counter-type V4A chip whose OTP 0x200-0x3FF is unburned
    /// (0xFF) but for the first-choice bytes (0x20A max speed 0x15 = option code 0x57, 0x20F/0x210 orientation
    /// code 0x00, 0x217 resolution code 0x05; resolution options 5 and 10) and the IO config C1 0x213 = 0x01; target SCALE_1000 (one 1000 um
    /// track with a standard LUT); pic product AP9600-000000 attached to it. Connect stores them once per run,
    /// through the library, in fresh copies of the bundled databases, after a product row that does not parse.
    /// Call it before EncoderManager.Instance is first touched: its static initialiser reads the databases once.
    /// </summary>
    public static class SampleProduct
    {
        public const string Name = "PO_0001-000000";
        public static readonly ProductCode Code = new ProductCode(0x0012, 0x01, 0x30, 0x01);
        public static readonly PicProductCode PicCode = new PicProductCode(4, 1, 3, 1);
        /// <summary>PO_0004-000000: the sample product on two chips, the second of type 0x02.</summary>
        public static readonly ProductCode TwinCode = new ProductCode(0x0012, 0x01, 0x30, 0x01, true, 0x02, 0x01);
        /// <summary>PO_0005-000000: the sample product as an SSI encoder (type 0x0C).</summary>
        public static readonly ProductCode SSICode = new ProductCode(0x0012, 0x0C, 0x30, 0x01);
        /// <summary>
        /// AP9601-000000: a pic module on PO_0006-000000, the twin sample with a second chip of type 0x03 on target
        /// CODEWHEEL_16_1 (track 1: 16 periods a revolution, the lead; track 2: 1 period, the spiral), with the
        /// parameters of the track ratio (NInc, NSpiral, DefaultOrientation at 0, 1, 6), zero offsets and eccentricity.
        /// </summary>
        public static readonly PicProductCode TwoTrackPicCode = new PicProductCode(4, 2, 3, 1);

        static readonly string OutputDirectory = Path.GetDirectoryName(typeof(SampleProduct).Assembly.Location);
        public static readonly string DataDirectory = Path.Combine(OutputDirectory, "Data");
        public static readonly string ProductFile = Path.Combine(DataDirectory, "SampleProduct.prod");
        public static readonly string MemoryFile = Path.Combine(DataDirectory, "SampleProduct.mem");
        public static readonly string LimitFile = Path.Combine(DataDirectory, "SampleProduct.lim");
        public static readonly string TargetFile = Path.Combine(DataDirectory, "SampleTarget.txt");
        public static readonly string PicProductFile = Path.Combine(DataDirectory, "SamplePicProduct.txt");

        /// <summary>Standard LUT LUT_CM0_APMT_AG300 of the track: 10 * sin(2 pi i / 256) degrees.</summary>
        public static readonly string StdLut = "LUT_CM0_APMT_AG300\ndeg\n" + string.Join("\n",
            Enumerable.Range(0, 256).Select(i => (10 * Math.Sin(2 * Math.PI * i / 256)).ToString(CultureInfo.InvariantCulture)));

        static readonly string RunDirectory = Path.Combine(OutputDirectory, "SampleDatabases");
        public static readonly string DatabaseFile = Path.Combine(RunDirectory, "Products.db");
        public static readonly string PicDatabaseFile = Path.Combine(RunDirectory, "PicProducts.db");

        public static int ID { get; private set; }
        public static int BrokenID { get; private set; }

        static int _directories;

        static SampleProduct()
        {
            if (Directory.Exists(RunDirectory))
                Directory.Delete(RunDirectory, true);
            Directory.CreateDirectory(RunDirectory);
        }

        /// <summary>An empty directory of this run.</summary>
        public static string NewDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(RunDirectory, "dir" + ++_directories)).FullName;
        }

        /// <summary>(Re)connects ProductDatabase.Instance to the sample databases and attaches the pic database.</summary>
        public static void Connect()
        {
            bool create = ID == 0;
            ProductDatabase.Instance.Connect(DatabaseFile);
            ProductDatabase.Instance.Attach(DatabaseConnector.CheckOrCreateDatabase(PicDatabaseFile), "PICPROD");
            if (!create)
                return;

            Execute(DatabaseFile, "INSERT INTO Targets (TargetName, TargetTypeID, TargetFile) VALUES (@p0, @p1, @p2)",
                "SCALE_1000", 1, File.ReadAllText(TargetFile));
            Execute(DatabaseFile, "INSERT INTO TargetTracks (TrackID, TrackName, PeriodValue, LUT_CM0_APMT_AG300) VALUES (@p0, @p1, @p2, @p3)",
                1, "Track1000", 1000, StdLut);

            BrokenID = ProductDatabase.Instance.Insert(new Product.Product { Name = "PO_0002-000000", ProductFile = "not a product file" });
            var product = new Product.Product { Name = Name, ProductFile = File.ReadAllText(ProductFile) };
            product.ID = ProductDatabase.Instance.Insert(product);
            product.LimitFile = File.ReadAllText(LimitFile);
            product.MemoryFile = File.ReadAllText(MemoryFile);
            ProductDatabase.Instance.Update(product);
            ID = product.ID;
            var twin = new Product.Product { Name = "PO_0004-000000", ProductFile = TwinText(File.ReadAllText(ProductFile)) };
            twin.ID = ProductDatabase.Instance.Insert(twin);
            twin.MemoryFile = TwinText(File.ReadAllText(MemoryFile));
            ProductDatabase.Instance.Update(twin);

            Execute(PicDatabaseFile, "INSERT INTO PicProduct (Name, AttachedProductID, PicProductFile) VALUES (@p0, @p1, @p2)",
                "AP9600-000000", ID, File.ReadAllText(PicProductFile));

            var ssi = new Product.Product { Name = "PO_0005-000000", ProductFile = File.ReadAllText(ProductFile).Replace("ENC_TYPE\t0x01", "ENC_TYPE\t0x0C") };
            ssi.ID = ProductDatabase.Instance.Insert(ssi);
            ssi.MemoryFile = File.ReadAllText(MemoryFile);
            ProductDatabase.Instance.Update(ssi);
            Execute(DatabaseFile, "INSERT INTO Targets (TargetName, TargetTypeID, TargetFile) VALUES (@p0, @p1, @p2)", "CODEWHEEL_16_1", 2, "T1\t2\nT2\t3");
            Execute(DatabaseFile, "INSERT INTO TargetTracks (TrackID, TrackName, PeriodValue) VALUES (2, 'Track16', 16), (3, 'Spiral1', 1)");
            var twoTrack = new Product.Product { Name = "PO_0006-000000", ProductFile = TwinText(File.ReadAllText(ProductFile))
                .Replace("ENC_TYPE\t0x01\t0x02", "ENC_TYPE\t0x01\t0x03").Replace("SCALE_1000", "CODEWHEEL_16_1") };
            twoTrack.ID = ProductDatabase.Instance.Insert(twoTrack);
            twoTrack.MemoryFile = TwinText(File.ReadAllText(MemoryFile));
            ProductDatabase.Instance.Update(twoTrack);
            Execute(PicDatabaseFile, "INSERT INTO PicProduct (Name, AttachedProductID, PicProductFile) VALUES (@p0, @p1, @p2)",
                "AP9601-000000", twoTrack.ID, File.ReadAllText(PicProductFile).Replace("HwIfType\t1", "HwIfType\t2").Replace("DefaultOrientation\t6\t0",
                    "NInc\t0\t16\nNSpiral\t1\t1\nZeroEnc1\t2\nZeroEnc2\t3\nZeroAPMSB\t4\nZeroAPLSB\t5\nDefaultOrientation\t6\t0\nTargetType\t7\nPhaseEcc\t8\nAmpEcc\t9"));
        }

        /// <summary>Connects if needed, then makes the sample product active with its target and no pic product.</summary>
        public static Product.Product Activate()
        {
            if (ID == 0)
                Connect();
            EncoderManager.Instance.NullActivePicProduct();
            EncoderManager.Instance.SetProduct(Code);
            EncoderManager.Instance.SetTarget(EncoderManager.Instance.ActiveProduct.Targets[0]);
            return EncoderManager.Instance.ActiveProduct;
        }

        /// <summary>A text of the sample product with a second chip column: option codes and memory data repeated, type 0x02.</summary>
        static string TwinText(string text)
        {
            return string.Join("\n", text.Split('\n').Select(line => line.Split('\t')).Select(t =>
                t[0] == "CHIP" ? "CHIP\t2" : t[0] == "CONST" ? string.Join("\t", t) + (t[1] == "ENC_TYPE" ? "\t0x02" : "\t" + t[2])
                : t[0].StartsWith("0x") ? t[0] + "\t" + string.Join("\t", t) : t.Length == 4 && t[1].StartsWith("0x") ? string.Join("\t", t) + "\t\t" + t[3] : string.Join("\t", t)));
        }

        static void Execute(string file, string sql, params object[] values)
        {
            using (var connection = new SqliteConnection("Data Source=" + file))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }
    }
}
