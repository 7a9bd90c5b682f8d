/*
 * Runs the library's core jobs against the test database and checks their exact return strings,
 * reading and writing rows through Db. The constructor calls Db.Reset, and xUnit builds a new
 * instance for every test, so each test starts from emptied tables with the capture tables
 * present. Several checks look for lower-case names because errors carry PostgreSQL's wording,
 * which folds unquoted identifiers.
 */
using System.IO;
using System.Xml.Serialization;
using GalleDor;
using Xunit;

public class CoreJobsTests
{
    public CoreJobsTests() { Db.Reset(); }

    [Fact]
    public void ConnectionTestAnswersOkOrTheConnectionError()
    {
        Assert.Equal("OK", Db.Line().ConnectionTest("1"));
        // The second connection set names the test database while the first names master; test "2"
        // is expected to answer OK for it.
        Assert.Equal("OK", new EbpOpenLine(Db.Cs, "SQL", "master", Db.Cs, "SQL", Db.Name).ConnectionTest("2"));
        string error = new EbpOpenLine(Db.Cs, "SQL", "NoSuchBase").ConnectionTest("1");
        Assert.Contains("NoSuchBase", error);
    }

    [Fact]
    public void NonQueryCreatesTheCaptureTablesAndReturnsTheErrorText()
    {
        // Reset has just created the capture tables if they were missing, so these drops find
        // them. NonQuery of the script must then create them all again.
        foreach (string t in new[] { "StockIn", "StockOut", "SaleOrder" }) Db.Exec("DROP TABLE Velrenia_" + t + "CaptureLine");
        foreach (string t in new[] { "StockIn", "StockOut", "SaleOrder", "StockDocument", "SaleDocument", "PurchaseDocument" }) Db.Exec("DROP TABLE Velrenia_" + t + "Capture");
        Assert.Equal("OK", Db.Line().NonQuery(Db.Velrenia));
        Assert.Equal(0, Db.Count("Velrenia_PurchaseDocumentCapture"));
        Assert.Contains("nosuchtable", Db.Line().NonQuery("DELETE FROM NoSuchTable"));
    }

    [Fact]
    public void QueryReturnsTabSeparatedRowsNolineOrTheError()
    {
        Db.Insert("Storehouse", "Id", Db.Store, "Caption", "Dépôt principal", "Main", true);
        string info = "x";
        int n = -1;
        // Each field is followed by a tab, including the last, and each row ends with CRLF. On
        // success info is cleared and n holds the row count.
        Assert.Equal(Db.Store + "\tDépôt principal\t\r\n", Db.Line().Query(ref info, ref n, "SELECT Id, Caption FROM Storehouse"));
        Assert.Equal("", info);
        Assert.Equal(1, n);
        // A query with no row answers "NOLINE" and sets n to 0.
        Assert.Equal("NOLINE", Db.Line().Query(ref info, ref n, "SELECT Id FROM Storehouse WHERE Main='0'"));
        Assert.Equal(0, n);
        string error = Db.Line().Query(ref info, ref n, "SELECT Nothing FROM Storehouse");
        // On error the returned string and info hold the same text.
        Assert.Equal(error, info);
        Assert.Contains("nothing", info);
    }

    [Fact]
    public void SourcesListsTheDatabasesOfTheServer()
    {
        string info = "";
        int n = 0;
        string server = new System.Data.SqlClient.SqlConnectionStringBuilder(Db.Cs).DataSource;
        string list = Db.Line().Sources(ref info, ref n, server);
        Assert.Contains(Db.Name + "\r\n", list);
        // The list holds the test database but not master.
        Assert.DoesNotContain("master", list);
        Assert.Equal(list.Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries).Length, n);
    }

    [Fact]
    public void VersionProbesFindTheColumnsOfTheSchema()
    {
        EbpOpenLine line = Db.Line();
        Assert.True(line.VersionCinq && line.VersionSix && line.VersionSixB);
        Assert.True(line.isVersionCinq() && line.isVersionSix() && line.isVersionSixB());
        Assert.Equal("Version 5", line.isVersionCinq_STR());
        EbpOpenLine older = new EbpOpenLine(Db.Cs, "SQL", "master");
        // master lacks the probed columns, so every flag is false and the string form falls back
        // to "Version antérieure".
        Assert.False(older.VersionCinq || older.VersionSix || older.VersionSixB);
        Assert.Equal("Version antérieure", older.isVersionCinq_STR());
    }

    [Fact]
    public void FailingProbesAndStatementsReleaseTheirConnection()
    {
        // With a pool of one and a three-second timeout, any connection left open by a failing
        // call makes the next open wait and time out. The final OK therefore proves that every
        // earlier failure released its connection.
        string cs = Db.Cs + ";Max Pool Size=1;Connect Timeout=3";
        EbpOpenLine older = new EbpOpenLine(cs, "SQL", "master");
        string info = "";
        int n = 0;
        older.Query(ref info, ref n, "SELECT Nothing FROM sysdatabases");
        Assert.Contains("nothing", info);
        Assert.Contains("nosuchtable", older.NonQuery("DELETE FROM NoSuchTable"));
        Assert.Contains("NoSuchBase", new EbpOpenLine(cs, "SQL", "master", cs, "SQL", "NoSuchBase").ConnectionTest("2"));
        Assert.Equal("OK", older.ConnectionTest("1"));
    }

    [Fact]
    public void CheckReportNamesEachMissingDefaultReport()
    {
        // With both default reports missing, the two messages are joined by CRLF without a
        // trailing one. With one missing, its message ends with CRLF, and each inserted category
        // removes one message.
        Assert.Equal("Impossible de trouver le Modèle d'impression des Bons de livraison\r\nImpossible de trouver le Modèle d'impression des Bons de réception", Db.Line().CheckReport());
        Db.Insert("EbpSysDefaultReport", "ReportCategoryId", "c7655e6b-c897-424f-93c8-c656059ce12c", "ReportId", System.Guid.NewGuid());
        Assert.Equal("Impossible de trouver le Modèle d'impression des Bons de livraison\r\n", Db.Line().CheckReport());
        Db.Insert("EbpSysDefaultReport", "ReportCategoryId", "3966cce8-cf0d-4569-b195-d17af81f4c51", "ReportId", System.Guid.NewGuid());
        Assert.Equal("OK", Db.Line().CheckReport());
    }

    [Fact]
    public void CheckModelesImportCreatesBothTemplatesOnce()
    {
        Assert.Equal("Modèle d'import des Entrées en Stock créé.\r\nModèle d'import des CAB Articles créé.\r\n", Db.Line().CheckModelesImport());
        string xml = (string)Db.Scalar("SELECT serializedEntity FROM EbpSysGenericImportSettings WHERE name=@p0", "VELRENIA_ModeleEntreesStock");
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?><StructuredImportEntity EntityGuid=", xml);
        StructuredImportEntity entity = (StructuredImportEntity)new XmlSerializer(typeof(StructuredImportEntity)).Deserialize(new StringReader(xml.Replace("utf-8", "utf-16")));
        Assert.Equal(";", entity.Separator);
        Assert.Equal("dd/MM/yyyy", entity.DateFormat);
        Assert.Equal(12, entity.MappingLines.Count);
        Assert.Equal("ItemId", entity.MappingLines[4].SourceColumn);
        // Mapping lines may have an empty source column; the fifth line maps ItemId.
        Assert.Equal("", entity.MappingLines[3].SourceColumn);
        Assert.Equal(2, Db.Count("EbpSysGenericImportSettings"));
        // A second run finds both templates, reports them as existing and adds no row.
        Assert.Equal("Modèle d'import des Entrées en Stock déjà existant.\r\nModèle d'import des CAB Articles déjà existant.\r\n", Db.Line().CheckModelesImport());
        Assert.Equal(2, Db.Count("EbpSysGenericImportSettings"));
    }
}
