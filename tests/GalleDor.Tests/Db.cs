/*
 * Gives the tests one place to reach the test database: the connection string, the repository
 * root, an EbpOpenLine on the test database, a reset of all tables, and helpers that run
 * parameterised SQL. Each helper call opens its own SqlClient connection, switches it to the test
 * database and closes it when done, so no connection is shared between calls. Seed builds on these
 * helpers to write the host rows that the jobs read, starting from a full reset. The assembly
 * attribute turns off xUnit's parallel runs, because every test empties and fills the same tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GalleDor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The test database on the SQL Server stand-in (README: bash stubs/SqlServer/start.sh 14330 GalleDorTests).
static class Db
{
    /// <summary>
    /// The environment variable overrides the default, which points at a server on local port 14330
    /// and names no database.
    /// </summary>
    public static readonly string Cs = Environment.GetEnvironmentVariable("GALLEDOR_TEST_CS") ?? "Data Source=127.0.0.1,14330;User ID=sa;Password=x";
    public const string Name = "GalleDorTests";
    /// <summary>
    /// The fixed id of the main storehouse, used by every seeded row that names a storehouse.
    /// </summary>
    public const string Store = "11111111-1111-1111-1111-111111111111";

    public static readonly string Root = FindRoot();
    static string FindRoot()
    {
        // BaseDirectory ends with a separator, and GetDirectoryName of "a/b/" gives "a/b", the
        // same directory. The trim makes each step move up one level. If no parent holds
        // src/Velrenia.sql, GetDirectoryName eventually gives null and Path.Combine throws, so the
        // type fails to initialise.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "Velrenia.sql"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        return dir;
    }

    /// <summary>
    /// The script is read from disk again on every access.
    /// </summary>
    public static string Velrenia { get { return File.ReadAllText(Path.Combine(Root, "src", "Velrenia.sql")); } }

    public static EbpOpenLine Line() { return new EbpOpenLine(Cs, "SQL", Name); }

    static IEnumerable<string> Tables()
    {
        string text = File.ReadAllText(Path.Combine(Root, "stubs", "SqlServer", "schema.sql")) + Velrenia;
        // Table names are taken in file order from each "CREATE TABLE name" with a single space;
        // other spacing is not matched.
        return Regex.Matches(text, @"CREATE TABLE (\w+)").Cast<Match>().Select(m => m.Groups[1].Value);
    }

    // Empties every table, creating the capture tables through the library when they are missing.
    public static void Reset()
    {
        string info = "";
        int n = 0;
        // Query leaves info empty on success and puts the error text there on failure. A failing
        // probe means the capture tables are missing, so the script is run to create them before
        // every table is emptied.
        Line().Query(ref info, ref n, "SELECT Id FROM Velrenia_StockInCapture");
        if (info != "") Assert.Equal("OK", Line().NonQuery(Velrenia));
        foreach (string t in Tables()) Exec("DELETE FROM " + t);
    }

    static SqlCommand Command(SqlConnection cn, string sql, object[] values)
    {
        SqlCommand cmd = new SqlCommand(sql, cn);
        // Parameters are named @p0, @p1 and so on, in argument order. A null becomes DBNull,
        // because SqlClient treats a parameter whose value is null as not supplied.
        for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        return cmd;
    }

    public static void Exec(string sql, params object[] values)
    {
        using (SqlConnection cn = new SqlConnection(Cs))
        {
            cn.Open();
            // The connection string names no database, so the connection opens on the login's
            // default and is switched before the command runs.
            cn.ChangeDatabase(Name);
            Command(cn, sql, values).ExecuteNonQuery();
        }
    }

    public static DataTable Rows(string sql, params object[] values)
    {
        using (SqlConnection cn = new SqlConnection(Cs))
        {
            cn.Open();
            cn.ChangeDatabase(Name);
            DataTable table = new DataTable();
            new SqlDataAdapter(Command(cn, sql, values)).Fill(table);
            return table;
        }
    }

    public static object Scalar(string sql, params object[] values)
    {
        DataTable t = Rows(sql, values);
        // Gives null when there is no row and DBNull when the first value is null.
        return t.Rows.Count == 0 ? null : t.Rows[0][0];
    }

    /// <summary>
    /// The table name is pasted into the SQL, not passed as a parameter. Convert.ToInt32 also
    /// accepts the 64-bit count a server may return.
    /// </summary>
    public static int Count(string table) { return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM " + table)); }

    public static double Number(string sql, params object[] values) { return Convert.ToDouble(Scalar(sql, values)); }

    // Insert("Item", "Id", "A1", "RealStock", 5, ...): column names and values, the values as parameters.
    public static void Insert(string table, params object[] pairs)
    {
        List<string> columns = new List<string>();
        List<object> values = new List<object>();
        for (int i = 0; i < pairs.Length; i += 2)
        {
            columns.Add((string)pairs[i]);
            values.Add(pairs[i + 1]);
        }
        // Insert("Item", "Id", "A1", "RealStock", 5) builds "INSERT INTO Item (Id, RealStock)
        // VALUES (@p0, @p1)" with A1 and 5 as @p0 and @p1. An odd number of arguments makes
        // pairs[i + 1] throw.
        Exec("INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", values.Select((v, i) => "@p" + i)) + ")", values.ToArray());
    }
}

// The host rows the jobs read: a main storehouse, stocked items (ART1 plain, ART2 by lot, SER by
// serial number, SRV not managed in stock), counters, VAT, a customer and a supplier with addresses.
static class Seed
{
    public static void Stock()
    {
        // Starts with a full reset, so seeding twice does not duplicate rows.
        Db.Reset();
        Db.Insert("Storehouse", "Id", Db.Store, "Caption", "Principal", "Main", true);
        Item("ART1", 10, 20, 5, true, 0);
        Item("ART2", 4, 8, 2, true, 2);
        Item("SER", 100, 150, 1, true, 1);
        Item("SRV", 1, 1, 0, false, 0);
        // ART2's two units on lot L1 match its stock of 2 and value 8 (2 × 4). SER's serial S1
        // holds its single unit.
        Db.Insert("TrackingStockItem", "ItemId", "ART2", "StorehouseId", Db.Store, "TrackingNumber", "L1", "RealStock", 2, "UnitValue", 4, "StockValue", 8, "LocationId", "", "LimitDate", new DateTime(2027, 6, 30));
        Db.Insert("TrackingStockItem", "ItemId", "SER", "StorehouseId", Db.Store, "TrackingNumber", "S1", "RealStock", 1, "UnitValue", 100, "StockValue", 100, "LocationId", "");
        Counter("DocumentCounter", "00000100");
        Counter("StockMovement¤Id", "1000");
        Db.Insert("Vat", "Id", "TVA20", "Rate", 20, "TerritorialityId", "FR", "TerritorialityDefaultRate", true);
        Db.Insert("EbpSysDefaultReport", "ReportCategoryId", "3966cce8-cf0d-4569-b195-d17af81f4c51", "ReportId", Guid.NewGuid());
        Db.Insert("EbpSysDefaultReport", "ReportCategoryId", "c7655e6b-c897-424f-93c8-c656059ce12c", "ReportId", Guid.NewGuid());
    }

    static void Item(string id, double cost, double price, double stock, bool managed, int tracking)
    {
        // Derived values: the price with VAT is price × 1.2, the VAT amount is price × 0.2 and the
        // stock value is stock × cost. For ART1 that gives 24, 4 and 50.
        Db.Insert("Item", "Id", id, "DesCom", "Article " + id, "DesComClear", "Article " + id, "UnitId", "U", "CostPrice", cost, "PurchasePrice", cost,
            "SalePriceVatExcluded", price, "SalePriceVatIncluded", price * 1.2, "Pump", cost, "RealStock", stock, "VirtualStock", stock, "StockValue", stock * cost,
            "ManageStock", managed, "TrackingMode", tracking, "VatId", "TVA20", "VatAmount", price * 0.2, "BarCode", "");
        // Only items managed in stock get a stock row in the main storehouse, so SRV has none.
        if (managed) Db.Insert("StockItem", "ItemId", id, "StorehouseId", Db.Store, "RealStock", stock, "VirtualStock", stock, "Pump", cost, "StockValue", stock * cost);
    }

    public static void Counter(string name, string value) { Db.Insert("EbpSysAutoIncrement", "incName", name, "incValue", value); }

    public static void Tier(string table, string id, string deliveryZip)
    {
        // Any table other than Customer is linked through the supplier column.
        string link = table == "Customer" ? "AssociatedCustomerId" : "AssociatedSupplierId";
        Db.Insert(table, "Id", id, "Name", "Tiers " + id, "TerritorialityId", "FR", "MainDeliveryAddress_ZipCode", deliveryZip, "MainDeliveryAddress_City", "Paris",
            "MainDeliveryAddress_CountryIsoCode", "FR", "MainInvoicingAddress_ZipCode", "75001", "MainInvoicingAddress_City", "Paris", "MainInvoicingAddress_CountryIsoCode", "FR");
        Db.Insert("Address", "Id", "FAC-" + id, link, id, "IsMainInvoicing", true, "IsMainDelivery", false, "AddressFields_Address1", "1 rue de la Paix", "AddressFields_ZipCode", "75001", "AddressFields_City", "Paris", "AddressFields_CountryIsoCode", "FR");
        Db.Insert("Address", "Id", "LIV-" + id, link, id, "IsMainInvoicing", false, "IsMainDelivery", true, "AddressFields_Address1", "2 quai des Docks", "AddressFields_ZipCode", deliveryZip, "AddressFields_City", "Paris", "AddressFields_CountryIsoCode", "FR");
        // Only customers get a contact.
        if (table == "Customer") Db.Insert("Contact", "Id", "CON-" + id, link, id, "IsMainInvoicing", true, "IsMainDelivery", true, "ContactFields_Name", "Martin");
    }

    // An order (DocumentType 8) of table SaleDocument or PurchaseDocument, with one line an item.
    public static Guid Order(string table, string number, string tier, params object[] itemQuantityLot)
    {
        Guid id = Guid.NewGuid();
        Db.Insert(table, "Id", id, "DocumentNumber", number, "DocumentType", 8, table == "SaleDocument" ? "CustomerId" : "SupplierId", tier,
            "DeliveryState", 0, "StorehouseId", Db.Store, "sysCreatedDate", new DateTime(2026, 12, 1));
        // Arguments come in threes: item, quantity and lot. Because i steps by 3, LineOrder runs
        // 100, 400, 700. Each line is priced at 10, so its net amount is quantity × 10, and
        // nothing is delivered yet: the remaining quantity equals the quantity.
        for (int i = 0; i < itemQuantityLot.Length; i += 3)
        {
            double qty = Convert.ToDouble(itemQuantityLot[i + 1]);
            Db.Insert(table + "Line", "Id", Guid.NewGuid(), "DocumentId", id, "LineType", 2, "LineOrder", 100 + i * 100, "ItemId", itemQuantityLot[i], "TrackingNumber", itemQuantityLot[i + 2],
                "Quantity", qty, "RealQuantity", qty, "DeliveredQuantity", 0, "RemainingQuantityToDeliver", qty, "DeliveryState", 0,
                "NetPriceVatExcluded", 10, "NetAmountVatExcluded", qty * 10, "VatId", "TVA20", "StorehouseId", Db.Store);
        }
        return id;
    }

    // Captured rows: item, quantity, lot, bar code, four values a row.
    public static void Captured(string table, string key, object id, params object[] rows)
    {
        // The key names the column that links each row to its capture header, and id fills it on
        // every row.
        for (int i = 0; i < rows.Length; i += 4)
            Db.Insert(table, key, id, "ItemId", rows[i], "Quantity", rows[i + 1], "TrackingNumber", rows[i + 2], "Cab", rows[i + 3]);
    }
}
