/*
 * Tests the stock jobs. InsBE and InsBS turn a captured header and its lines into a stock entry or
 * exit document with one movement per line, adjusting item, storehouse and lot stock. InsINV
 * writes counted quantities onto an existing inventory document. The constructor seeds stock and
 * both counters, and Capture writes a header and its lines for the shared Piece id into the In or
 * Out capture tables. The refusal tests check which problems are reported and that a failed job
 * changes neither stock, counters nor documents.
 */
using System;
using System.Data;
using Xunit;

public class StockJobsTests
{
    /// <summary>
    /// Static id shared by every test in the class. It is the capture id, and in the inventory test
    /// it is also the inventory document id.
    /// </summary>
    static readonly Guid Piece = Guid.NewGuid();

    public StockJobsTests()
    {
        Seed.Stock();
        Seed.Counter("PutAwayStockDocument¤NextId¤0", "00000011");
        Seed.Counter("PickStockDocument¤NextId¤0", "00000011");
    }

    /// <summary>
    /// direction is "In" or "Out" and selects the table pair by name. rows go as groups of item,
    /// quantity, tracking number and barcode.
    /// </summary>
    static void Capture(string direction, params object[] rows)
    {
        Db.Insert("Velrenia_Stock" + direction + "Capture", "Id", Piece, "StorehouseId", Db.Store);
        Seed.Captured("Velrenia_Stock" + direction + "CaptureLine", "CaptureId", Piece, rows);
    }

    [Fact]
    public void InsBEWritesTheStockEntryAndRaisesTheStock()
    {
        Db.Exec("UPDATE Item SET Pump=8 WHERE Id=@p0", "ART1");
        // No merging here: ART1's 2.5 and 1 stay two lines, plus ART2's 2 on lot L1, giving 3
        // lines and 3 movements each equal to its line's quantity.
        Capture("In", "ART1", 2.5, null, "3760001", "ART2", 2, "L1", null, "ART1", 1, null, null);
        Assert.Equal("OK", Db.Line().InsBE(Piece.ToString(), 0));
        DataTable doc = Db.Rows("SELECT Id, DocumentNumber, DocumentType FROM StockDocument");
        Assert.Equal("BE00000011", doc.Rows[0]["DocumentNumber"]);
        Assert.Equal(2, doc.Rows[0]["DocumentType"]);
        Assert.Equal(3, Db.Count("StockDocumentLine"));
        Assert.Equal(3, Db.Number("SELECT COUNT(*) FROM StockMovement m JOIN StockDocumentLine l ON l.Id=m.DocumentLineId WHERE l.Quantity=m.Quantity"));
        Assert.Equal(new[] { 3.5, 2.0 }, new[] { Db.Number("SELECT SUM(Quantity) FROM StockMovement WHERE ItemId=@p0", "ART1"), Db.Number("SELECT Quantity FROM StockMovement WHERE ItemId=@p0", "ART2") });
        // Compared to six decimal places because 65/7.5 does not terminate; the 5 units already
        // held at the pump of 8 set above weigh into it.
        Assert.Equal(65 / 7.5, Db.Number("SELECT Pump FROM StockMovement WHERE ItemId=@p0 AND Quantity=2.5", "ART1"), 6);
        // 5 + 3.5 = 8.5 for both real and virtual stock, and lot L1 goes from 2 to 4.
        Assert.Equal(new object[] { 8.5, 8.5 }, Db.Rows("SELECT RealStock, VirtualStock FROM Item WHERE Id=@p0", "ART1").Rows[0].ItemArray);
        Assert.Equal(8.5, Db.Number("SELECT RealStock FROM StockItem WHERE ItemId=@p0", "ART1"));
        Assert.Equal(4, Db.Number("SELECT RealStock FROM TrackingStockItem WHERE ItemId=@p0 AND TrackingNumber=@p1", "ART2", "L1"));
        Assert.Equal("3760001", Db.Scalar("SELECT BarCode FROM Item WHERE Id=@p0", "ART1"));
        Assert.Equal("00000012", Db.Scalar("SELECT incValue FROM EbpSysAutoIncrement WHERE incName=@p0", "PutAwayStockDocument¤NextId¤0"));
        Assert.Equal(0, Db.Count("Velrenia_StockInCapture") + Db.Count("Velrenia_StockInCaptureLine"));
    }

    [Fact]
    public void InsBEWithAutoFusionMergesAnItemAndDeletesEveryCapturedLine()
    {
        // This option replaces the BE prefix, so the entry is numbered ENT00000011.
        Db.Insert("EbpSysOptions", "OptionName", "NumberingOptions.PutawayNumberingPrefix", "OptionValue", "ENT");
        Capture("In", "ART1", 3, null, null, "ART1", 1, null, null, "ART2", 2, "L1", null);
        Assert.Equal("OK", Db.Line().InsBE(Piece.ToString(), 1));
        Assert.Equal("ENT00000011", Db.Scalar("SELECT DocumentNumber FROM StockDocument"));
        Assert.Equal(4, Db.Number("SELECT Quantity FROM StockDocumentLine WHERE ItemId=@p0", "ART1"));
        Assert.Equal(2, Db.Count("StockDocumentLine"));
        Assert.Equal(0, Db.Count("Velrenia_StockInCaptureLine"));
    }

    [Fact]
    public void InsBERefusesUnknownUnmanagedOrStockedSerialItemsAndWritesNothing()
    {
        // SRV is refused as not stock-managed, then serial S1 as already in stock. Adding unknown
        // NOPE next to S1 yields only the unknown-item message, so that check is reported first.
        Capture("In", "SRV", 1, null, null, "ART1", 1, null, null);
        Assert.Equal("Les Articles suivants ne sont pas gérés en stock :\r\n\r\nSRV\r\n\r\nVous ne pouvez pas dévider cette entrée en stock.", Db.Line().InsBE(Piece.ToString(), 0));
        Db.Exec("DELETE FROM Velrenia_StockInCaptureLine");
        Seed.Captured("Velrenia_StockInCaptureLine", "CaptureId", Piece, "SER", 1, "S1", null);
        Assert.Equal("Le numéro de série 'S1' de l'article 'SER' est déjà en stock.\r\nVous ne pouvez pas dévider cette entrée en stock.", Db.Line().InsBE(Piece.ToString(), 0));
        Seed.Captured("Velrenia_StockInCaptureLine", "CaptureId", Piece, "NOPE", 1, null, null);
        Assert.Equal("Articles Inconnus :\r\nNOPE\r\n", Db.Line().InsBE(Piece.ToString(), 0));
        Db.Exec("DELETE FROM Velrenia_StockInCaptureLine");
        // Removing ART2's StockItem row makes the write fail with PB. ART1 stays at 5, the counter
        // stays at 00000011, nothing is written, and both captured lines remain.
        Db.Exec("DELETE FROM StockItem WHERE ItemId=@p0", "ART2");
        Seed.Captured("Velrenia_StockInCaptureLine", "CaptureId", Piece, "ART1", 1, null, null, "ART2", 1, null, null);
        Assert.Equal("PB", Db.Line().InsBE(Piece.ToString(), 0));
        Assert.Equal(5, Db.Number("SELECT RealStock FROM Item WHERE Id=@p0", "ART1"));
        Assert.Equal("00000011", Db.Scalar("SELECT incValue FROM EbpSysAutoIncrement WHERE incName=@p0", "PutAwayStockDocument¤NextId¤0"));
        Assert.Equal(0, Db.Count("StockDocument") + Db.Count("StockDocumentLine") + Db.Count("StockMovement"));
        Assert.Equal(2, Db.Count("Velrenia_StockInCaptureLine"));
    }

    [Fact]
    public void InsBSWritesThePaddedStockExitAndLowersTheStock()
    {
        // With merging, ART1's 2 + 1 gives one movement of −3 and stock 5 − 3 = 2, and ART2's lot
        // L1 goes from 2 to 1.
        Capture("Out", "ART1", 2, null, "3760009", "ART1", 1, null, null, "ART2", 1, "L1", null);
        Assert.Equal("OK", Db.Line().InsBS(Piece.ToString(), 1));
        Assert.Equal("BS00000011", Db.Scalar("SELECT DocumentNumber FROM StockDocument WHERE DocumentType=1"));
        Assert.Equal("00000012", Db.Scalar("SELECT incValue FROM EbpSysAutoIncrement WHERE incName=@p0", "PickStockDocument¤NextId¤0"));
        Assert.Equal(-3, Db.Number("SELECT Quantity FROM StockMovement WHERE ItemId=@p0", "ART1"));
        Assert.Equal(2, Db.Number("SELECT RealStock FROM Item WHERE Id=@p0", "ART1"));
        Assert.Equal(2, Db.Number("SELECT RealStock FROM StockItem WHERE ItemId=@p0", "ART1"));
        Assert.Equal(1, Db.Number("SELECT RealStock FROM TrackingStockItem WHERE ItemId=@p0 AND TrackingNumber=@p1", "ART2", "L1"));
        Assert.Equal("3760009", Db.Scalar("SELECT BarCode FROM Item WHERE Id=@p0", "ART1"));
        Assert.Equal(0, Db.Count("Velrenia_StockOutCapture") + Db.Count("Velrenia_StockOutCaptureLine"));
    }

    [Fact]
    public void InsBSRefusesLotsAndSerialsThatAreNotInStockAndWritesNothing()
    {
        // L1 holds 2 of ART2, short of the 5 asked, while L7 and serial S9 do not exist. All three
        // problems appear in one message, each on its own line.
        Capture("Out", "ART2", 5, "L1", null, "ART2", 1, "L7", null, "SER", 1, "S9", null);
        Assert.Equal("Le numéro de lot 'L1' de l'article 'ART2' n'est pas en stock en quantité suffisante.\r\n"
            + "Le numéro de lot 'L7' de l'article 'ART2' n'existe pas.\r\n"
            + "Le numéro de série 'S9' de l'article 'SER' n'existe pas.\r\n\r\nVous ne pouvez pas dévider cette sortie de stock.", Db.Line().InsBS(Piece.ToString(), 0));
        // A serial whose tracking row has zero real stock is reported as not in stock, rather than
        // as nonexistent.
        Db.Exec("UPDATE TrackingStockItem SET RealStock=0 WHERE TrackingNumber=@p0", "S1");
        Db.Exec("DELETE FROM Velrenia_StockOutCaptureLine");
        Seed.Captured("Velrenia_StockOutCaptureLine", "CaptureId", Piece, "SER", 1, "S1", null);
        Assert.StartsWith("Le numéro de série 'S1' de l'article 'SER' n'est pas en stock.", Db.Line().InsBS(Piece.ToString(), 0));
        Assert.Equal(0, Db.Count("StockDocument") + Db.Count("StockMovement"));
        Assert.Equal(2, Db.Number("SELECT RealStock FROM Item WHERE Id=@p0", "ART2"));
    }

    [Fact]
    public void InsINVWritesTheCountedQuantitiesOnTheInventoryLines()
    {
        // Builds an inventory document directly: an ART1 line, an ART2 master line and an L1 child
        // pointing at it, with line orders 100, 200 and 300.
        Db.Insert("StockDocument", "Id", Piece, "DocumentNumber", "INV00000001", "DocumentType", 3, "StorehouseId", Db.Store);
        Guid master = Guid.NewGuid();
        Db.Insert("StockDocumentLine", "Id", Guid.NewGuid(), "DocumentId", Piece, "ItemId", "ART1", "LineOrder", 100, "CurrentStock", 5, "NewPump", 10);
        Db.Insert("StockDocumentLine", "Id", master, "DocumentId", Piece, "ItemId", "ART2", "TrackingMasterLine", true, "LineOrder", 200, "CurrentStock", 2, "NewPump", 4);
        Db.Insert("StockDocumentLine", "Id", Guid.NewGuid(), "DocumentId", Piece, "ItemId", "ART2", "TrackingNumber", "L1", "ParentLineId", master, "LineOrder", 300, "CurrentStock", 2, "NewPump", 4);
        // ART1's counts 4 + 3 are summed even though no merge flag is passed. For ART2, L1 is
        // counted 3 and L2, which has no line yet, is counted 4.
        Seed.Captured("Velrenia_StockDocumentCapture", "Id", Piece, "ART1", 4, null, null, "ART1", 3, null, "3760077", "ART2", 3, "L1", null, "ART2", 4, "L2", null);
        Assert.Equal("OK", Db.Line().InsINV(Piece.ToString()));
        DataTable art1 = Db.Rows("SELECT Quantity, RealQuantity, Gap, NewTotalValue FROM StockDocumentLine WHERE ItemId=@p0", "ART1");
        // 7 counted against current stock 5 gives a gap of 2, and 7 × NewPump 10 gives 70.
        Assert.Equal(new object[] { 7.0, 7.0, 2.0, 70.0 }, art1.Rows[0].ItemArray);
        Assert.Equal(3, Db.Number("SELECT Quantity FROM StockDocumentLine WHERE TrackingNumber=@p0", "L1"));
        DataTable added = Db.Rows("SELECT Quantity, Gap, ParentLineId, LineOrder FROM StockDocumentLine WHERE TrackingNumber=@p0", "L2");
        // The new L2 line is attached to the master and gets LineOrder 400, one step after 300.
        // With no current stock, its gap is the full 4.
        Assert.Equal(new object[] { 4.0, 4.0, master, 400 }, added.Rows[0].ItemArray);
        // The master totals its lots, 3 + 4 = 7, against current stock 2, giving a gap of 5.
        Assert.Equal(new object[] { 7.0, 5.0 }, Db.Rows("SELECT Quantity, Gap FROM StockDocumentLine WHERE Id=@p0", master).Rows[0].ItemArray);
        Assert.Equal("3760077", Db.Scalar("SELECT BarCode FROM Item WHERE Id=@p0", "ART1"));
    }
}
