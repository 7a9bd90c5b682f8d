/*
 * Tests the sale jobs. InsCM turns a captured header and its lines into a customer order with
 * totals and stock reservations, and InsBLCM turns lines captured against an existing order into a
 * delivery note that records delivered quantities and lowers stock. The constructor seeds stock,
 * customer CLI1 and the order and delivery counters. Order writes order captures under the shared
 * Capture id, and CustomerOrder creates an existing order to deliver against. The refusal tests
 * check validation order and that a failure writes nothing, keeps the counter and keeps the
 * capture.
 */
using System;
using System.Data;
using Xunit;

public class SaleJobsTests
{
    /// <summary>
    /// Static, so every test in the class uses this same capture id for the helper's rows and the
    /// job call.
    /// </summary>
    static readonly Guid Capture = Guid.NewGuid();

    public SaleJobsTests()
    {
        Seed.Stock();
        Seed.Tier("Customer", "CLI1", "75002");
        // The counters start at 00000005 and 00000007, so the documents created are CM00000005 and
        // BL00000007, and the order counter then reads 00000006.
        Seed.Counter("SaleOrder¤NextId¤0", "00000005");
        Seed.Counter("DeliveryOrder¤NextId¤0", "00000007");
    }

    /// <summary>
    /// Takes values in groups of four: item, quantity, price and barcode. A null price leaves the
    /// job to supply one, 20 for ART1 and 8 for ART2 in these tests. A count that is not a multiple
    /// of four throws IndexOutOfRangeException, and passing no values writes a header with no
    /// lines.
    /// </summary>
    static void Order(string customer, params object[] itemQuantityPriceCab)
    {
        Db.Insert("Velrenia_SaleOrderCapture", "Id", Capture, "CustomerId", customer, "Comment", "Livrer le matin", "DeliveryDate", new DateTime(2026, 12, 20));
        for (int i = 0; i < itemQuantityPriceCab.Length; i += 4)
            Db.Insert("Velrenia_SaleOrderCaptureLine", "CaptureId", Capture, "ItemId", itemQuantityPriceCab[i], "Quantity", itemQuantityPriceCab[i + 1], "Prix", itemQuantityPriceCab[i + 2], "Cab", itemQuantityPriceCab[i + 3]);
    }

    [Fact]
    public void InsCMWritesTheCustomerOrderWithItsTotalsAndReservesTheStock()
    {
        // This phone is expected on the order's invoicing contact.
        Db.Exec("UPDATE Contact SET ContactFields_Phone=@p0", "0612345678");
        Order("CLI1", "ART1", 2, 18.5, null, "ART2", 1, null, "3760055");
        Assert.Equal("OK", Db.Line().InsCM(Capture.ToString(), 0));
        DataRow doc = Db.Rows("SELECT DocumentNumber, DocumentType, CustomerId, AmountVatExcluded, VatAmount, AmountVatIncluded, Notes, NotesClear, DeliveryDate, DeliveryAddress_Address1, InvoicingContact_Phone FROM SaleDocument").Rows[0];
        // ART1 gives 2 × 18.5 = 37 with 7.4 VAT and ART2 gives 1 × 8 = 8 with 1.6 VAT, for totals
        // of 45 before VAT, 9 VAT and 54 including VAT.
        Assert.Equal(new object[] { "CM00000005", 8, "CLI1", 45.0, 9.0, 54.0 }, new[] { doc[0], doc[1], doc[2], doc[3], doc[4], doc[5] });
        // The comment is stored both as RTF in Notes and as plain text in NotesClear.
        Assert.StartsWith("{\\rtf1", (string)doc["Notes"]);
        Assert.Contains("Livrer le matin", (string)doc["Notes"]);
        Assert.Equal("Livrer le matin", doc["NotesClear"]);
        Assert.Equal(new DateTime(2026, 12, 20), doc["DeliveryDate"]);
        Assert.Equal("2 quai des Docks", doc["DeliveryAddress_Address1"]);
        Assert.Equal("0612345678", doc["InvoicingContact_Phone"]);
        DataRow line = Db.Rows("SELECT NetPriceVatExcluded, NetAmountVatExcluded, VatAmount, RemainingQuantityToDeliver FROM SaleDocumentLine WHERE ItemId=@p0", "ART1").Rows[0];
        Assert.Equal(new object[] { 18.5, 37.0, 7.4, 2.0 }, line.ItemArray);
        Assert.Equal(8, Db.Number("SELECT NetPriceVatExcluded FROM SaleDocumentLine WHERE ItemId=@p0", "ART2"));
        // Ordering 2 of ART1 drops its virtual stock from 5 to 3 and sets the ordered quantity to
        // 2, on Item and StockItem alike.
        Assert.Equal(new object[] { 3.0, 2.0 }, Db.Rows("SELECT VirtualStock, OrderedQuantity FROM Item WHERE Id=@p0", "ART1").Rows[0].ItemArray);
        Assert.Equal(new object[] { 3.0, 2.0 }, Db.Rows("SELECT VirtualStock, OrderedQuantity FROM StockItem WHERE ItemId=@p0", "ART1").Rows[0].ItemArray);
        Assert.Equal("3760055", Db.Scalar("SELECT BarCode FROM Item WHERE Id=@p0", "ART2"));
        Assert.Equal("00000006", Db.Scalar("SELECT incValue FROM EbpSysAutoIncrement WHERE incName=@p0", "SaleOrder¤NextId¤0"));
        Assert.Equal(0, Db.Count("Velrenia_SaleOrderCapture") + Db.Count("Velrenia_SaleOrderCaptureLine"));
    }

    [Fact]
    public void InsCMWithAutoFusionMergesTheLinesOfAnItem()
    {
        // With merging, the two unpriced ART1 lines (2 + 1 at 20) become one line of 3, while the
        // line priced 25 stays separate: 3 × 20 + 25 = 85 before VAT.
        Order("CLI1", "ART1", 2, null, null, "ART1", 1, null, null, "ART1", 1, 25, null);
        Assert.Equal("OK", Db.Line().InsCM(Capture.ToString(), 1));
        Assert.Equal(3, Db.Number("SELECT Quantity FROM SaleDocumentLine WHERE NetPriceVatExcluded=20"));
        Assert.Equal(1, Db.Number("SELECT Quantity FROM SaleDocumentLine WHERE NetPriceVatExcluded=25"));
        Assert.Equal(85, Db.Number("SELECT AmountVatExcluded FROM SaleDocument"));
        Assert.Equal(0, Db.Count("Velrenia_SaleOrderCaptureLine"));
    }

    [Fact]
    public void InsCMRefusesBadCustomersAndEmptyCapturesAndWritesNothing()
    {
        // Each step below fixes the previous refusal: no capture header, then a header with no
        // lines, then an unknown customer. Finally CLI2 lacks both the delivery zip and the
        // invoicing city, and both are reported together in one message.
        Assert.Equal("Impossible de trouver la commande.", Db.Line().InsCM(Capture.ToString(), 0));
        Order("CLI1");
        Assert.Equal("Aucune ligne à transmettre", Db.Line().InsCM(Capture.ToString(), 0));
        Db.Insert("Velrenia_SaleOrderCaptureLine", "CaptureId", Capture, "ItemId", "ART1", "Quantity", 1);
        Db.Exec("UPDATE Velrenia_SaleOrderCapture SET CustomerId=@p0", "CLI9");
        Assert.Equal("Le Client CLI9 n'existe plus.", Db.Line().InsCM(Capture.ToString(), 0));
        Seed.Tier("Customer", "CLI2", "");
        Db.Exec("UPDATE Customer SET MainInvoicingAddress_City=NULL WHERE Id=@p0", "CLI2");
        Db.Exec("UPDATE Velrenia_SaleOrderCapture SET CustomerId=@p0", "CLI2");
        Assert.Equal("Veuillez vérifier les informations suivantes du Client CLI2 : \r\nLe code postal de livraison\r\nLa ville de facturation\r\n", Db.Line().InsCM(Capture.ToString(), 0));
        Db.Exec("UPDATE Velrenia_SaleOrderCapture SET CustomerId=@p0", "CLI1");
        // A null cost price on ART1 makes the write fail with PB. Afterwards the counter is
        // unchanged, no sale document or line exists, and the captured line is kept.
        Db.Exec("UPDATE Item SET CostPrice=NULL WHERE Id=@p0", "ART1");
        Assert.Equal("PB", Db.Line().InsCM(Capture.ToString(), 0));
        Assert.Equal("00000005", Db.Scalar("SELECT incValue FROM EbpSysAutoIncrement WHERE incName=@p0", "SaleOrder¤NextId¤0"));
        Assert.Equal(0, Db.Count("SaleDocument") + Db.Count("SaleDocumentLine"));
        Assert.Equal(1, Db.Count("Velrenia_SaleOrderCaptureLine"));
    }

    /// <summary>
    /// Sets ART1's ordered quantity to 3 to match the order of 3 ART1 and 2 ART2 created here, so
    /// delivering 3 brings it back to 0.
    /// </summary>
    static Guid CustomerOrder()
    {
        Db.Exec("UPDATE Item SET OrderedQuantity=3 WHERE Id=@p0", "ART1");
        return Seed.Order("SaleDocument", "CM00000001", "CLI1", "ART1", 3, null, "ART2", 2, null);
    }

    [Fact]
    public void InsBLCMDeliversPartOfTheOrderAndLowersTheStock()
    {
        // With this option set to True, the note gets IsEcotaxAmountIncludedToDueAmount true;
        // without it, as in the next test, the flag is false.
        Db.Insert("EbpSysOptions", "OptionName", "SaleDocumentOptions.IncludeEcoTaxToDueAmount", "OptionValue", "True");
        Guid order = CustomerOrder();
        // With 1 as the job's second argument, the two ART1 groups (2 + 1) merge into one line of
        // 3, and ART2 takes 0.5 from lot L1.
        Seed.Captured("Velrenia_SaleDocumentCapture", "Id", order, "ART1", 2, null, "3760066", "ART1", 1, null, null, "ART2", 0.5, "L1", null);
        Assert.Equal("OK", Db.Line().InsBLCM(order.ToString(), 1));
        DataRow note = Db.Rows("SELECT Id, DocumentNumber, CustomerId, IsEcotaxAmountIncludedToDueAmount, AmountVatIncluded FROM SaleDocument WHERE DocumentType=6").Rows[0];
        Assert.Equal(new object[] { "BL00000007", "CLI1", true }, new[] { note[1], note[2], note[3] });
        DataTable lines = Db.Rows("SELECT LineType, ItemId, TrackingNumber, Quantity, DescriptionClear FROM SaleDocumentLine WHERE DocumentId=@p0 ORDER BY LineOrder", note["Id"]);
        // Row 0 is a type-9 line whose text cites the source order's number and date.
        Assert.Equal(new object[] { 9, "Généré par VELRENIA : Commande N° CM00000001 du 01/12/2026" }, new[] { lines.Rows[0][0], lines.Rows[0][4] });
        Assert.Equal(new object[] { 2, "ART1", DBNull.Value, 3.0 }, new[] { lines.Rows[1][0], lines.Rows[1][1], lines.Rows[1][2], lines.Rows[1][3] });
        Assert.Equal(new object[] { 2, "ART2", "L1", 0.5 }, new[] { lines.Rows[2][0], lines.Rows[2][1], lines.Rows[2][2], lines.Rows[2][3] });
        // ART1 has 3 of 3 delivered and state 2. ART2 has 0.5 of 2 delivered with 1.5 remaining
        // and state 1, so the order stays at state 1.
        Assert.Equal(new object[] { 3.0, 0.0, 2 }, Db.Rows("SELECT DeliveredQuantity, RemainingQuantityToDeliver, DeliveryState FROM SaleDocumentLine WHERE DocumentId=@p0 AND ItemId=@p1", order, "ART1").Rows[0].ItemArray);
        Assert.Equal(new object[] { 0.5, 1.5, 1 }, Db.Rows("SELECT DeliveredQuantity, RemainingQuantityToDeliver, DeliveryState FROM SaleDocumentLine WHERE DocumentId=@p0 AND ItemId=@p1", order, "ART2").Rows[0].ItemArray);
        Assert.Equal(1, Db.Scalar("SELECT DeliveryState FROM SaleDocument WHERE Id=@p0", order));
        // Real stock goes 5 − 3 = 2, ordered quantity 3 − 3 = 0 and lot L1 2 − 0.5 = 1.5, with one
        // movement of −3.
        Assert.Equal(new object[] { 2.0, 0.0 }, Db.Rows("SELECT RealStock, OrderedQuantity FROM Item WHERE Id=@p0", "ART1").Rows[0].ItemArray);
        Assert.Equal(1.5, Db.Number("SELECT RealStock FROM TrackingStockItem WHERE TrackingNumber=@p0", "L1"));
        Assert.Equal(-3, Db.Number("SELECT Quantity FROM StockMovement WHERE ItemId=@p0", "ART1"));
        Assert.Equal("3760066", Db.Scalar("SELECT BarCode FROM Item WHERE Id=@p0", "ART1"));
        Assert.Equal(0, Db.Count("Velrenia_SaleDocumentCapture"));
    }

    [Fact]
    public void InsBLCMDeliversTheWholeOrderAtTwoVatRatesThenRefusesAnotherNote()
    {
        // ART2 moves to a 5.5% rate, so the note carries two VAT details: 3 × 20 = 60 at TVA20
        // gives 12.0, and 2 × 8 = 16 at 5.5% gives 0.88.
        Db.Insert("Vat", "Id", "055", "Rate", 5.5, "TerritorialityId", "FR", "TerritorialityDefaultRate", false);
        Db.Exec("UPDATE Item SET VatId=@p0, VatAmount=@p1 WHERE Id=@p2", "055", 0.44, "ART2");
        Db.Exec("UPDATE TrackingStockItem SET LimitDate=NULL");
        Guid order = CustomerOrder();
        Seed.Captured("Velrenia_SaleDocumentCapture", "Id", order, "ART1", 3, null, null, "ART2", 2, "L1", null);
        Assert.Equal("OK", Db.Line().InsBLCM(order.ToString(), 0));
        Assert.Equal(2, Db.Scalar("SELECT DeliveryState FROM SaleDocument WHERE Id=@p0", order));
        DataRow note = Db.Rows("SELECT IsEcotaxAmountIncludedToDueAmount, DetailVatAmount0_DetailVatId, DetailVatAmount0_DetailVatAmount, DetailVatAmount1_DetailVatId, DetailVatAmount1_DetailVatRate, DetailVatAmount1_DetailVatAmount FROM SaleDocument WHERE DocumentType=6").Rows[0];
        Assert.Equal(new object[] { false, "TVA20", 12.0, "055", 5.5, 0.88 }, note.ItemArray);
        Assert.Equal(2.0, Db.Number("SELECT Quantity FROM SaleDocumentLine WHERE TrackingNumber=@p0", "L1"));
        Assert.Equal(0, Db.Count("Velrenia_SaleDocumentCapture"));
        // Once the order is fully delivered, a further capture is refused with a message naming
        // the order. No document is added (the order and one note make 2), and the capture row
        // stays.
        Seed.Captured("Velrenia_SaleDocumentCapture", "Id", order, "ART1", 1, null, null);
        Assert.Equal("La commande d'origine 'CM00000001' est déjà livrée totalement,\r\nvous ne pouvez pas dévider ce bon de livraison.", Db.Line().InsBLCM(order.ToString(), 0));
        Assert.Equal(2, Db.Count("SaleDocument"));
        Assert.Equal(1, Db.Count("Velrenia_SaleDocumentCapture"));
    }

    [Fact]
    public void InsBLCMRefusesALotThatIsNotInStock()
    {
        Guid order = CustomerOrder();
        // L7 has no tracking stock for ART2, so the delivery is refused before a note is numbered:
        // only the order exists and the delivery counter stays at 00000007.
        Seed.Captured("Velrenia_SaleDocumentCapture", "Id", order, "ART2", 1, "L7", null);
        Assert.Equal("Le numéro de lot 'L7' de l'article 'ART2' n'existe pas,\r\nvous ne pouvez pas dévider ce bon de livraison.", Db.Line().InsBLCM(order.ToString(), 0));
        Assert.Equal(1, Db.Count("SaleDocument"));
        Assert.Equal("00000007", Db.Scalar("SELECT incValue FROM EbpSysAutoIncrement WHERE incName=@p0", "DeliveryOrder¤NextId¤0"));
    }
}
