/*
 * Tests the purchase receipt job InsBRFCF. It turns lines captured against a supplier order into a
 * receipt document, updates the order's delivered and remaining quantities, raises stock and
 * deletes the captured rows. The constructor seeds stock, supplier FOU1 and the receipt counter,
 * and each test builds its order with SupplierOrder before capturing lines. The refusal test
 * checks the order in which validations run, and that a failed write changes neither stock,
 * counter, documents nor captures.
 */
using System;
using System.Data;
using Xunit;

public class PurchaseJobsTests
{
    public PurchaseJobsTests()
    {
        Seed.Stock();
        Seed.Tier("Supplier", "FOU1", "33000");
        // The counter starts at 00000003, so the first receipt is numbered BRF00000003, as
        // asserted below.
        Seed.Counter("PurchaseDeliveryOrder¤NextId¤0", "00000003");
    }

    /// <summary>
    /// Builds an order for 4 ART1 and 3 ART2, the quantities the receipt tests deliver against.
    /// </summary>
    static Guid SupplierOrder(string supplier)
    {
        return Seed.Order("PurchaseDocument", "CF00000001", supplier, "ART1", 4, null, "ART2", 3, null);
    }

    [Fact]
    public void InsBRFCFReceivesPartOfTheOrderAndRaisesTheStock()
    {
        Guid order = SupplierOrder("FOU1");
        // Captured values come in groups of item, quantity, tracking number and barcode. With 1 as
        // the job's second argument, the two ART1 groups (3 + 1) merge into one receipt line of 4,
        // and the barcode is written to the item.
        Seed.Captured("Velrenia_PurchaseDocumentCapture", "Id", order, "ART1", 3, null, "3760077", "ART1", 1, null, null, "ART2", 1.5, "L9", null);
        Assert.Equal("OK", Db.Line().InsBRFCF(order.ToString(), 1));
        DataRow receipt = Db.Rows("SELECT Id, DocumentNumber, SupplierId, DetailVatAmount0_DetailVatId, VatAmount, AmountVatIncluded FROM PurchaseDocument WHERE DocumentType=6").Rows[0];
        // 9.2 VAT on 55.2 including VAT leaves 46 before VAT, a 20% rate.
        Assert.Equal(new object[] { "BRF00000003", "FOU1", "TVA20", 9.2, 55.2 }, new[] { receipt[1], receipt[2], receipt[3], receipt[4], receipt[5] });
        DataTable lines = Db.Rows("SELECT LineType, ItemId, TrackingNumber, Quantity FROM PurchaseDocumentLine WHERE DocumentId=@p0 ORDER BY LineOrder", receipt["Id"]);
        Assert.Equal(3, lines.Rows.Count);
        Assert.Equal(new object[] { 2, "ART1", DBNull.Value, 4.0 }, lines.Rows[1].ItemArray);
        Assert.Equal(new object[] { 2, "ART2", "L9", 1.5 }, lines.Rows[2].ItemArray);
        // ART1 has 4 of 4 delivered, nothing remaining and state 2. ART2 has 1.5 of 3 delivered
        // with 1.5 remaining and state 1, which leaves the order itself at state 1.
        Assert.Equal(new object[] { 4.0, 0.0, 2 }, Db.Rows("SELECT DeliveredQuantity, RemainingQuantityToDeliver, DeliveryState FROM PurchaseDocumentLine WHERE DocumentId=@p0 AND ItemId=@p1", order, "ART1").Rows[0].ItemArray);
        Assert.Equal(new object[] { 1.5, 1.5, 1 }, Db.Rows("SELECT DeliveredQuantity, RemainingQuantityToDeliver, DeliveryState FROM PurchaseDocumentLine WHERE DocumentId=@p0 AND ItemId=@p1", order, "ART2").Rows[0].ItemArray);
        Assert.Equal(1, Db.Scalar("SELECT DeliveryState FROM PurchaseDocument WHERE Id=@p0", order));
        // Stock of 5 plus the 4 received gives 9 on both Item and StockItem, with one movement of
        // +4.
        Assert.Equal(9, Db.Number("SELECT RealStock FROM Item WHERE Id=@p0", "ART1"));
        Assert.Equal(9, Db.Number("SELECT RealStock FROM StockItem WHERE ItemId=@p0", "ART1"));
        Assert.Equal(1.5, Db.Number("SELECT RealStock FROM TrackingStockItem WHERE TrackingNumber=@p0", "L9"));
        Assert.Equal(4, Db.Number("SELECT Quantity FROM StockMovement WHERE ItemId=@p0", "ART1"));
        Assert.Equal("3760077", Db.Scalar("SELECT BarCode FROM Item WHERE Id=@p0", "ART1"));
        Assert.Equal(0, Db.Count("Velrenia_PurchaseDocumentCapture"));
    }

    [Fact]
    public void InsBRFCFReceivesTheWholeOrder()
    {
        Guid order = SupplierOrder("FOU1");
        // Without merging, the captures cover the full 4 and 3 ordered, so the order reaches state
        // 2 with nothing left to deliver.
        Seed.Captured("Velrenia_PurchaseDocumentCapture", "Id", order, "ART1", 4, null, null, "ART2", 3, "L9", null);
        Assert.Equal("OK", Db.Line().InsBRFCF(order.ToString(), 0));
        Assert.Equal(2, Db.Scalar("SELECT DeliveryState FROM PurchaseDocument WHERE Id=@p0", order));
        Assert.Equal(0.0, Db.Number("SELECT SUM(RemainingQuantityToDeliver) FROM PurchaseDocumentLine WHERE DocumentId=@p0", order));
    }

    [Fact]
    public void InsBRFCFRefusesBadSuppliersStockedSerialsAndEmptyReceiptsAndWritesNothing()
    {
        // FOU9 has no supplier row yet. Each step below fixes one problem and exposes the next,
        // which shows the checks run in this order: empty capture, supplier existence, supplier
        // fields, then serials already in stock.
        Guid order = SupplierOrder("FOU9");
        Assert.Equal("Aucune ligne à transmettre", Db.Line().InsBRFCF(order.ToString(), 0));
        Seed.Captured("Velrenia_PurchaseDocumentCapture", "Id", order, "SER", 1, "S1", null);
        Assert.Equal("Le Fournisseur FOU9 n'existe plus.", Db.Line().InsBRFCF(order.ToString(), 0));
        Seed.Tier("Supplier", "FOU9", "");
        Assert.Equal("Veuillez vérifier les informations suivantes du Fournisseur FOU9 : \r\nLe code postal de livraison\r\n", Db.Line().InsBRFCF(order.ToString(), 0));
        Db.Exec("UPDATE Supplier SET MainDeliveryAddress_ZipCode=@p0", "33000");
        Assert.Equal("Le numéro de série 'S1' de l'article 'SER' est déjà en stock,\r\nvous ne pouvez pas dévider ce bon de réception.", Db.Line().InsBRFCF(order.ToString(), 0));
        Db.Exec("DELETE FROM Velrenia_PurchaseDocumentCapture");
        // With SRV's cost price cleared the write fails with PB. The asserts after it show nothing
        // was kept: stock is still 5, the counter is still 00000003, only the order document
        // exists, there is no movement, and both captured rows remain.
        Db.Exec("UPDATE Item SET CostPrice=NULL WHERE Id=@p0", "SRV");
        Seed.Captured("Velrenia_PurchaseDocumentCapture", "Id", order, "ART1", 4, null, null, "SRV", 1, null, null);
        Assert.Equal("PB", Db.Line().InsBRFCF(order.ToString(), 0));
        Assert.Equal(5, Db.Number("SELECT RealStock FROM Item WHERE Id=@p0", "ART1"));
        Assert.Equal("00000003", Db.Scalar("SELECT incValue FROM EbpSysAutoIncrement WHERE incName=@p0", "PurchaseDeliveryOrder¤NextId¤0"));
        Assert.Equal(1, Db.Count("PurchaseDocument"));
        Assert.Equal(0, Db.Count("StockMovement"));
        Assert.Equal(2, Db.Count("Velrenia_PurchaseDocumentCapture"));
    }
}
