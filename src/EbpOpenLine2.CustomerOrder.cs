/*
 * Builds one customer sale document of type 8 from a table of item rows and writes it through
 * string-built SQL, together with its lines, deposit settlements, stock counter changes and extra
 * rows. InsCM_STR first gathers header values into a NameValueCollection: numbering counters, main
 * storehouse, the customer's default VAT, addresses, contacts, shipping and combined discount. It
 * inserts the header, then reads back its server-generated Id so each line, settlement, update and
 * discount row can point at it. Header totals are rewritten by an update once every line is in.
 * The Version flags only add or drop columns and counter keys.
 */
using System;
using Microsoft.Win32;
using System.Data;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Globalization;


namespace GalleDor
{
    partial class EbpOpenLine2
    {

        #region INSERTION Devis Client Magasin SANS GESTION DES STOCKS

        /// <summary>
        /// Returns "OK" when every step ran, the CheckAdd message when the customer fails that
        /// check, or "PB" after any exception. oDs.Tables[0] must have the columns qte, code and
        /// prix. ReglementId and ReglementMontant are read at indexes 0 to 2 when not null, so each
        /// then needs at least three entries. EBPVersion picks the shorter contact field set;
        /// VersionSix, VersionSixB, VersionSeven and VersionSevenB add or drop version-specific
        /// columns and select the counter keys.
        /// </summary>
        public string InsCM_STR(DataSet oDs,
                                    string CustomerId,
                                    string CmdName,
                                    string[] ReglementId,
                                    string[] ReglementMontant,
                                    Boolean EBPVersion,
            string Comment,
            string DeliveryDate,
            Boolean VersionSix,
            Boolean VersionSixB,
            Boolean VersionSeven,
            Boolean VersionSevenB)
        {

            // Local switch: when true, every insert and update is skipped and the counters are not
            // advanced, and the settlement and update collections go to ShowNVC instead. As set
            // here, all writes run.
            Boolean TestOnly = false;

            // Stays "PB" unless the whole try block completes; the catch sets it again, so a
            // failure at any step returns "PB".
            string Result = "PB";
            try
            {

                // CheckAdd returns an empty string when the customer passes; any other text goes
                // back to the caller before anything is read or written.
                string ErrMessage = CheckAdd(CustomerId, "Customer");
                if (ErrMessage != "")
                    return ErrMessage;

                // Doubles single quotes so the id can sit inside the quoted literals of the
                // customer queries below; a null CustomerId becomes an empty string here.
                string SafeCustomerId = (CustomerId ?? "").Replace("'", "''");

                string strSQL = "";

                // Each of these starting values is replaced before it is used. The number, prefix
                // and suffix come from the numbering options and counters, the document order from
                // its own counter, and the storehouse from the main-storehouse lookup.
                string DocumentNumber = "'CM00000005'";
                string NumberPrefix = "CM";
                string NumberSuffix = "'5'";
                string GlobalDocumentOrder = "'118'";
                string StorehouseId = "'3b7fa0c3-1f64-449f-9277-cb8d8ccb9663'";

                // storeid magasin principal
                string Storename = "";
                DataSet oStorehouseDs;
                // Finds the storehouse flagged Main, then reads its Id by caption. Rows[0] throws
                // when no storehouse carries that flag, which lands in the catch and returns "PB"
                // before any write.
                oStorehouseDs = oDataSet("SELECT Caption as lib FROM Storehouse WHERE Main='1'");
                Storename = oStorehouseDs.Tables[0].Rows[0]["lib"].ToString();
                // The caption has its quotes doubled because it is placed inside a quoted SQL
                // literal.
                object StoreId = oScalar("SELECT Id FROM Storehouse WHERE Caption='" + Storename.Replace("'", "''") + "'");

                // This Id is written on the header and on every line inserted in the loop below.
                StorehouseId = StoreId.ToString();

                // VersionSeven reads the prefix from the serial-numbering option name and other
                // versions from the trade-documents option name; "CM" is the fallback argument in
                // both cases.
                if (VersionSeven)
                    NumberPrefix = GetPrefixe("NumberingOptions.TradeDocumentsSerial.SaleOrderNumberingPrefix0", "CM");
                else
                    NumberPrefix = GetPrefixe("NumberingOptions.TradeDocuments.SaleOrderNumberingPrefix", "CM");

                // The pad length sets the width of the numeric part of the document number. It is
                // also passed when each counter is advanced, with 8 given as the default. The key
                // form must match the one used for the SaleOrder counter below.
                int PadLength = 0;
                if (VersionSeven)
                    PadLength = GetSuffixePadLength("SaleOrder¤NextId¤0", 8);
                else
                    PadLength = GetSuffixePadLength("SaleOrder¤NextId", 8);

                // The current DocumentCounter value is read first and advanced only afterwards, so
                // the header uses the value read before the increment. The SaleOrder counter below
                // follows the same read-then-advance order.
                GlobalDocumentOrder = AutoIncrement("DocumentCounter");
                if (!TestOnly)
                    NextAutoIncrement("DocumentCounter", PadLength);

                // VersionSeven keys the counter with a trailing "¤0" segment, the same form used
                // for the pad-length lookup above; the read and the advance must use identical
                // keys or the number read would not be the one advanced.
                if (VersionSeven)
                    NumberSuffix = AutoIncrement("SaleOrder" + "¤NextId" + "¤0");
                else 
                    NumberSuffix = AutoIncrement("SaleOrder" + "¤NextId");

                // Advancing right after the read keeps the next document from reading the same
                // number. Test mode skips it so a dry run leaves both counters unchanged.
                if (!TestOnly)
                {
                    if (VersionSeven)
                        NextAutoIncrement("SaleOrder" + "¤NextId" + "¤0", PadLength);
                    else
                        NextAutoIncrement("SaleOrder" + "¤NextId", PadLength);
                }

                // PadLeft only adds zeros up to PadLength and never cuts. With prefix "CM", suffix
                // "42" and PadLength 8, the number is "CM00000042"; a suffix longer than 8 digits
                // is kept whole. NumberSuffix itself is stored unpadded.
                DocumentNumber = NumberPrefix + NumberSuffix.PadLeft(PadLength, '0');

                // Each row collection starts as a copy of CommonFields and then gets its own
                // columns; SqlIns turns the keys into the column names of the insert.
                NameValueCollection myNVC = new NameValueCollection(CommonFields);

                // The Id value is the text "NEWID()", so the header's Id is not known in this
                // method until it is read back after the insert by number and type.
                myNVC.Add("Id", "NEWID()");
                myNVC.Add("DocumentNumber", DocumentNumber);
                myNVC.Add("NumberPrefix", NumberPrefix);
                myNVC.Add("NumberSuffix", NumberSuffix);
                // The custom format gives today's date with a literal zero time. In a .NET custom
                // format, "/" is the current culture's date separator, so the exact text depends
                // on the machine's culture.
                myNVC.Add("DocumentDate", DateTime.Now.ToString("dd/MM/yyyy 00:00:00"));

                myNVC.Add("GlobalDocumentOrder", GlobalDocumentOrder);
                myNVC.Add("StorehouseId", StorehouseId);

                // A new row starts its sysEditCounter at 1; each inserted line sets the same
                // value.
                myNVC.Add("sysEditCounter", "1");

                myNVC.Add("DispatchedByStorehouse", "False");

                // The RichTextBox is only used to turn the plain comment into RTF. Notes gets the
                // RTF text and NotesClear the plain text, and the control is disposed as soon as
                // Rtf has been read.
                RichTextBox rtf = new RichTextBox();
                rtf.Text = Comment;
                myNVC.Add("Notes", rtf.Rtf);
                rtf.Dispose();
                myNVC.Add("NotesClear", Comment);

                // An empty string marks an id that was not found; the four address and contact ids
                // stay empty when their lookup returns nothing.
                string TerritorialityId = "";
                string VatId = "";
                string InvoicingAddressId = "";
                string InvoicingContactId = "";
                string DeliveryAddressId = "";
                string DeliveryContactId = "";
                string ShippingId = "";

                // These two customer values are converted with ToString directly. A DBNull
                // ShippingId becomes an empty string, which later selects the no-shipping branch.
                object oTerritorialityId = oScalar("SELECT TerritorialityId FROM Customer WHERE Id='" + SafeCustomerId + "'");
                TerritorialityId = oTerritorialityId.ToString();
                object oShippingId = oScalar("SELECT ShippingId FROM Customer WHERE Id='" + SafeCustomerId + "'");
                ShippingId = oShippingId.ToString();
                
                // Picks the VAT row flagged as the default rate for the customer's territoriality.
                // Its Id becomes the document VatId, and its Rate becomes
                // DetailVatAmount0_DetailVatRate below. That rate drives every VAT figure in the
                // line loop and in the totals.
                object oVatId = oScalar("SELECT Id FROM Vat WHERE TerritorialityId='" + TerritorialityId + "' AND TerritorialityDefaultRate='True'");
                VatId = oVatId.ToString();
                // Each of the four address and contact lookups treats a null or empty result as
                // "none". The same test is repeated before adding the id key and before copying
                // the fields, so a customer without a main delivery contact, for example, gets
                // neither DeliveryContactId nor any DeliveryContact_ key.
                object oInvoicingAddressId = oScalar("SELECT Id FROM Address WHERE AssociatedCustomerId='" + SafeCustomerId + "' AND IsMainInvoicing='True'");
                if ((oInvoicingAddressId != null) && (oInvoicingAddressId.ToString() != ""))
                    InvoicingAddressId = oInvoicingAddressId.ToString();
                object oInvoicingContactId = oScalar("SELECT Id FROM Contact WHERE AssociatedCustomerId='" + SafeCustomerId + "' AND IsMainInvoicing='True'");
                if ((oInvoicingContactId != null) && (oInvoicingContactId.ToString() != ""))
                    InvoicingContactId = oInvoicingContactId.ToString();

                object oDeliveryAddressId = oScalar("SELECT Id FROM Address WHERE AssociatedCustomerId='" + SafeCustomerId + "' AND IsMainDelivery='True'");
                if ((oDeliveryAddressId != null) && (oDeliveryAddressId.ToString() != ""))
                    DeliveryAddressId = oDeliveryAddressId.ToString();
                object oDeliveryContactId = oScalar("SELECT Id FROM Contact WHERE AssociatedCustomerId='" + SafeCustomerId + "' AND IsMainDelivery='True'");
                if ((oDeliveryContactId != null) && (oDeliveryContactId.ToString() != ""))
                    DeliveryContactId = oDeliveryContactId.ToString();

                // TerritorialityId and VatId are added unconditionally, even when a lookup left
                // them empty.
                myNVC.Add("TerritorialityId", TerritorialityId);
                myNVC.Add("VatId", VatId);

                if ((oInvoicingAddressId != null) && (oInvoicingAddressId.ToString() != ""))
                    myNVC.Add("InvoicingAddressId", InvoicingAddressId);

                if ((oInvoicingContactId != null) && (oInvoicingContactId.ToString() != ""))
                    myNVC.Add("InvoicingContactId", InvoicingContactId);

                if ((oDeliveryAddressId != null) && (oDeliveryAddressId.ToString() != ""))
                    myNVC.Add("DeliveryAddressId", DeliveryAddressId);

                if ((oDeliveryContactId != null) && (oDeliveryContactId.ToString() != ""))
                    myNVC.Add("DeliveryContactId", DeliveryContactId);

                // address
                string[] ToAddr = { "AddressFields_Address1",
                                    "AddressFields_Address2",
                                    "AddressFields_Address3",
                                    "AddressFields_Address4",
                                    "AddressFields_ZipCode",
                                    "AddressFields_City",
                                    "AddressFields_State",
                                    "AddressFields_CountryIsoCode",
                                    "AddressFields_Description",
                                    "AddressFields_Civility",
                                    "AddressFields_ThirdName",
                                    "AddressFields_Npai",
                                    "AddressFields_WebSite",
                                    "AddressFields_Longitude",
                                    "AddressFields_Latitude",
                                  };
                // The two arrays pair by position. DsToFields reads the column named in the first
                // array from the Address row and, judging by keys read back elsewhere, stores it
                // under the name at the same index in the second, so AddressFields_City fills
                // InvoicingAddress_City. Both arrays must keep the same length and order.
                string[] FromAddr = { "InvoicingAddress_Address1",
                                    "InvoicingAddress_Address2",
                                    "InvoicingAddress_Address3",
                                    "InvoicingAddress_Address4",
                                    "InvoicingAddress_ZipCode",
                                    "InvoicingAddress_City",
                                    "InvoicingAddress_State",
                                    "InvoicingAddress_CountryIsoCode",
                                    "InvoicingAddress_Description",
                                    "InvoicingAddress_Civility",
                                    "InvoicingAddress_ThirdName",
                                    "InvoicingAddress_Npai",
                                    "InvoicingAddress_WebSite",
                                    "InvoicingAddress_Longitude",
                                    "InvoicingAddress_Latitude",
                                  };
                // Runs only when a main invoicing address was found; otherwise no
                // InvoicingAddress_ keys reach the header.
                if ((oInvoicingAddressId != null) && (oInvoicingAddressId.ToString() != ""))
                    DsToFields("Address", InvoicingAddressId, ToAddr, FromAddr, ref myNVC);

                // contact
                string[] ToAddrC;
                string[] FromAddrC;
                // EBPVersion true copies eleven contact fields. False adds NaturalPerson and
                // OptIn, for thirteen. The same choice is made again for the delivery contact, so
                // both contact copies use matching field sets.
                if (EBPVersion)
                {
                    ToAddrC = new string[] { "ContactFields_Civility",
                                        "ContactFields_Name",
                                        "ContactFields_FirstName",
                                        "ContactFields_Phone",
                                        "ContactFields_CellPhone",
                                        "ContactFields_Fax",
                                        "ContactFields_Email",
                                        "ContactFields_Function",
                                        "ContactFields_Department",
                                        "ContactFields_ExternalId_GoogleId",
                                        "ContactFields_ExternalId_OutlookId"
                                  };
                    FromAddrC = new string[] { "InvoicingContact_Civility",
                                        "InvoicingContact_Name",
                                        "InvoicingContact_FirstName",
                                        "InvoicingContact_Phone",
                                        "InvoicingContact_CellPhone",
                                        "InvoicingContact_Fax",
                                        "InvoicingContact_Email",
                                        "InvoicingContact_Function",
                                        "InvoicingContact_Department",
                                        "InvoicingContact_ExternalId_GoogleId",
                                        "InvoicingContact_ExternalId_OutlookId"
                                  };
                    // Copies the invoicing contact only when a main invoicing contact exists.
                    if ((oInvoicingContactId != null) && (oInvoicingContactId.ToString() != ""))
                        DsToFields("Contact", InvoicingContactId, ToAddrC, FromAddrC, ref myNVC);
                }
                else
                {
                    ToAddrC = new string[] { "ContactFields_Civility",
                                        "ContactFields_Name",
                                        "ContactFields_FirstName",
                                        "ContactFields_Phone",
                                        "ContactFields_CellPhone",
                                        "ContactFields_Fax",
                                        "ContactFields_Email",
                                        "ContactFields_Function",
                                        "ContactFields_Department",
                                        "ContactFields_NaturalPerson",
                                        "ContactFields_OptIn",
                                        "ContactFields_ExternalId_GoogleId",
                                        "ContactFields_ExternalId_OutlookId"
                                  };
                    FromAddrC = new string[] { "InvoicingContact_Civility",
                                        "InvoicingContact_Name",
                                        "InvoicingContact_FirstName",
                                        "InvoicingContact_Phone",
                                        "InvoicingContact_CellPhone",
                                        "InvoicingContact_Fax",
                                        "InvoicingContact_Email",
                                        "InvoicingContact_Function",
                                        "InvoicingContact_Department",
                                        "InvoicingContact_NaturalPerson",
                                        "InvoicingContact_OptIn",
                                        "InvoicingContact_ExternalId_GoogleId",
                                        "InvoicingContact_ExternalId_OutlookId"
                                  };
                    if ((oInvoicingContactId != null) && (oInvoicingContactId.ToString() != ""))
                        DsToFields("Contact", InvoicingContactId, ToAddrC, FromAddrC, ref myNVC);
                }



                // The delivery address uses the same fifteen source columns as the invoicing
                // address, paired by position with DeliveryAddress_ keys.
                string[] ToAddr2 = { "AddressFields_Address1",
                                    "AddressFields_Address2",
                                    "AddressFields_Address3",
                                    "AddressFields_Address4",
                                    "AddressFields_ZipCode",
                                    "AddressFields_City",
                                    "AddressFields_State",
                                    "AddressFields_CountryIsoCode",
                                    "AddressFields_Description",
                                    "AddressFields_Civility",
                                    "AddressFields_ThirdName",
                                    "AddressFields_Npai",
                                    "AddressFields_WebSite",
                                    "AddressFields_Longitude",
                                    "AddressFields_Latitude",
                                  };
                string[] FromAddr2 = { "DeliveryAddress_Address1",
                                    "DeliveryAddress_Address2",
                                    "DeliveryAddress_Address3",
                                    "DeliveryAddress_Address4",
                                    "DeliveryAddress_ZipCode",
                                    "DeliveryAddress_City",
                                    "DeliveryAddress_State",
                                    "DeliveryAddress_CountryIsoCode",
                                    "DeliveryAddress_Description",
                                    "DeliveryAddress_Civility",
                                    "DeliveryAddress_ThirdName",
                                    "DeliveryAddress_Npai",
                                    "DeliveryAddress_WebSite",
                                    "DeliveryAddress_Longitude",
                                    "DeliveryAddress_Latitude",
                                  };
                // Skipped when the customer has no main delivery address, leaving the
                // DeliveryAddress_ keys absent.
                if ((oDeliveryAddressId != null) && (oDeliveryAddressId.ToString() != ""))
                    DsToFields("Address", DeliveryAddressId, ToAddr2, FromAddr2, ref myNVC);

                // Same EBPVersion split as the invoicing contact, now filling DeliveryContact_
                // keys.
                if (EBPVersion)
                {
                    ToAddrC = new string[] { "ContactFields_Civility",
                                        "ContactFields_Name",
                                        "ContactFields_FirstName",
                                        "ContactFields_Phone",
                                        "ContactFields_CellPhone",
                                        "ContactFields_Fax",
                                        "ContactFields_Email",
                                        "ContactFields_Function",
                                        "ContactFields_Department",
                                  "ContactFields_ExternalId_GoogleId",
                                  "ContactFields_ExternalId_OutlookId"
                                  };
                    FromAddrC = new string[] { "DeliveryContact_Civility",
                                        "DeliveryContact_Name",
                                        "DeliveryContact_FirstName",
                                        "DeliveryContact_Phone",
                                        "DeliveryContact_CellPhone",
                                        "DeliveryContact_Fax",
                                        "DeliveryContact_Email",
                                        "DeliveryContact_Function",
                                        "DeliveryContact_Department",
                                  "DeliveryContact_ExternalId_GoogleId",
                                  "DeliveryContact_ExternalId_OutlookId"
                                };
                    if ((oDeliveryContactId != null) && (oDeliveryContactId.ToString() != ""))
                        DsToFields("Contact", DeliveryContactId, ToAddrC, FromAddrC, ref myNVC);
                }
                else
                {
                    ToAddrC = new string[] { "ContactFields_Civility",
                                        "ContactFields_Name",
                                        "ContactFields_FirstName",
                                        "ContactFields_Phone",
                                        "ContactFields_CellPhone",
                                        "ContactFields_Fax",
                                        "ContactFields_Email",
                                        "ContactFields_Function",
                                        "ContactFields_Department",
                                  "ContactFields_NaturalPerson",
                                  "ContactFields_OptIn",
                                  "ContactFields_ExternalId_GoogleId",
                                  "ContactFields_ExternalId_OutlookId"
                                  };
                    FromAddrC = new string[] { "DeliveryContact_Civility",
                                        "DeliveryContact_Name",
                                        "DeliveryContact_FirstName",
                                        "DeliveryContact_Phone",
                                        "DeliveryContact_CellPhone",
                                        "DeliveryContact_Fax",
                                        "DeliveryContact_Email",
                                        "DeliveryContact_Function",
                                        "DeliveryContact_Department",
                                  "DeliveryContact_NaturalPerson",
                                  "DeliveryContact_OptIn",
                                  "DeliveryContact_ExternalId_GoogleId",
                                  "DeliveryContact_ExternalId_OutlookId"
                                };
                    // Copies the delivery contact only when a main delivery contact was found.
                    if ((oDeliveryContactId != null) && (oDeliveryContactId.ToString() != ""))
                        DsToFields("Contact", DeliveryContactId, ToAddrC, FromAddrC, ref myNVC);
                }


                // Both flags are false because the invoicing and delivery address and contact were
                // each copied from their own main record above.
                myNVC.Add("UseInvoicingAddressAsDeliveryAddress", "False");
                myNVC.Add("UseInvoicingContactAsDeliveryContact", "False");

                // An empty DeliveryDate gives today at midnight, in the same format as
                // DocumentDate. Any other value, including null, is stored as passed.
                if (DeliveryDate == "")
                    myNVC.Add("DeliveryDate", DateTime.Now.ToString("dd/MM/yyyy 00:00:00"));
                else
                    myNVC.Add("DeliveryDate", DeliveryDate);
                // These header amounts start at zero. The SaleDocument update after the line loop
                // rewrites AmountVatExcluded, CostPrice, DiscountAmount and
                // AmountVatExcludedWithDiscount from the line sums.
                myNVC.Add("DeliveryState", "0");
                myNVC.Add("CommitmentsBalanceDue", "0");
                myNVC.Add("AmountVatExcluded", "0");
                myNVC.Add("CostPrice", "0");
                myNVC.Add("DiscountAmount", "0");
                myNVC.Add("AmountVatExcludedWithDiscount", "0");


                // When the customer has a shipping method, the Shipping row's CalculationValue
                // becomes ShippingAmountVatExcluded and its VatId becomes ShippingVatId. That
                // amount is joined to the document totals after the loop. Without one, shipping is
                // zero and uses the document VAT.
                if (ShippingId!="")
                {
                    myNVC.Add("ShippingId", ShippingId);

                    string[] ToInsOrder3 = {    "CalculationValue",
                                            "VatId"
                                        };
                    string[] FromInsOrder3 = {    "ShippingAmountVatExcluded",
                                            "ShippingVatId"
                                        };
                    

                    DsToFields("Shipping", ShippingId, ToInsOrder3, FromInsOrder3, ref myNVC);
                    
                }
                else
                {
                    myNVC.Add("ShippingAmountVatExcluded", "0");
                    myNVC.Add("ShippingVatId", VatId);
                }

                // These totals are written at insert time and later overwritten by the
                // SaleDocument update, which sets each of them again; PreviousDepositAmount is not
                // in that update and stays 0. They use a comma decimal mark, like the other
                // amounts in this method.
                myNVC.Add("AmountVatExcludedWithDiscountAndShipping", "3,50000000");
                myNVC.Add("AmountVatExcludedWithDiscountAndShippingWithoutEcotax", "3,50000000");
                myNVC.Add("VatAmountWithoutEcotax", "0,69000000");
                myNVC.Add("VatAmount", "0,69000000");
                myNVC.Add("AmountVatIncluded", "4,19000000");
                myNVC.Add("PreviousDepositAmount", "0");    

                // Sums the deposit amounts of the first three slots, skipping empty ones. Each
                // amount has '.' turned into ',' before double.Parse, which uses the current
                // culture, so a comma-decimal culture reads "12.50" as 12.5. Any non-empty amount
                // counts here, whatever its ReglementId slot holds.
                double SumDep = 0;
                if (ReglementMontant != null)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        if (ReglementMontant[i]!="")
                            SumDep = SumDep + double.Parse(ReglementMontant[i].Replace('.', ','));
                    }
                }
                
                
                // SumDep.ToString() also follows the current culture, so with a comma-decimal
                // culture 12.5 is written "12,5".
                myNVC.Add("DepositAmount", SumDep.ToString());

                myNVC.Add("DepositCurrencyAmount", "0");
                myNVC.Add("PreviousDepositCurrencyAmount", "0");
                // Overwritten by the update after the lines, where it becomes the VAT-included
                // total less the deposits actually recorded as settlements.
                myNVC.Add("TotalDueAmount", "4,19000000");
                myNVC.Add("IsEcotaxAmountIncludedToDueAmount", "False");

                myNVC.Add("EcotaxAmountVatExcluded", "0");
                myNVC.Add("EcotaxVatAmount", "0");
                myNVC.Add("EcotaxAmountVatIncluded", "0");

                // Copies the default VAT row's Id and Rate into DetailVatAmount0_DetailVatId and
                // DetailVatAmount0_DetailVatRate. Only this first VAT detail slot is filled, and
                // every line and total below uses this single rate, whatever VatId the item itself
                // carries.
                string[] ToInsOrder = {    "Id",
                                            "Rate"
                                        };
                string[] FromInsOrder = {    "DetailVatAmount0_DetailVatId",
                                            "DetailVatAmount0_DetailVatRate"
                                        };

                DsToFields("Vat", VatId, ToInsOrder, FromInsOrder, ref myNVC);

                // These slot-0 amounts are written at insert time. The update after the loop
                // rewrites the amount, VAT, VAT-included, without-deposit and on-debit figures
                // plus the three ecotax ones; the deposit, on-collection and tax columns keep the
                // values set here.
                myNVC.Add("DetailVatAmount0_DetailAmountVatExcluded", "3,50000000");
                myNVC.Add("DetailVatAmount0_DetailVatAmount", "0,69000000");
                myNVC.Add("DetailVatAmount0_DetailAmountVatIncluded", "4,19000000");
                myNVC.Add("DetailVatAmount0_DetailDepositVatAmount", "0");
                myNVC.Add("DetailVatAmount0_DetailVatAmountWithoutDepositAmount", "0,69000000");
                myNVC.Add("DetailVatAmount0_EcotaxAmountVatExcluded", "0");
                myNVC.Add("DetailVatAmount0_EcotaxAmountVatIncluded", "0");
                myNVC.Add("DetailVatAmount0_EcotaxVatAmount", "0");

                myNVC.Add("DetailVatAmount0_VatAmountOnDebit", "0,69000000");
                myNVC.Add("DetailVatAmount0_VatAmountOnCollection", "0");      
                myNVC.Add("DetailVatAmount0_VatAmountOnCollectionWithoutDeposit", "0");
                myNVC.Add("DetailVatAmount0_VatAmountOnDebitWithoutDeposit", "0,69000000");
                myNVC.Add("DetailVatAmount0_TaxAmount", "0");
                myNVC.Add("DetailVatAmount0_TaxVatAmount", "0");

                // Fixed header settings for a new document; the financial discount rate of 0 means
                // no financial discount is applied to any line.
                myNVC.Add("VatMode", "1");
                myNVC.Add("TotalVolume", "0");
                myNVC.Add("TotalWeight", "0");
                myNVC.Add("NumberOfPackage", "0");
                myNVC.Add("IsCustomNumberOfPackage", "False");
                myNVC.Add("OtherTaxAmount", "0");
                myNVC.Add("FinancialDiscountType", "1");
                myNVC.Add("FinancialDiscountRate", "0");
                myNVC.Add("FinancialDiscountAmount", "0");
                // Rewritten by the update with the shipping-inclusive total excluding VAT.
                myNVC.Add("AmountWithFinancialDiscount", "3,50000000");
                myNVC.Add("ReportId", "d3c8b679-a698-4062-9f7e-febe0d9996c4");
                myNVC.Add("NumberOfCopies", "1");
                myNVC.Add("ShippingAmountInclusionType", "1");                
                // DocumentType "8" must match the literal in the read-back query after the insert,
                // which filters on DocumentType='8'.
                myNVC.Add("DocumentType", "8");

                string[] ToInsOrder2;
                string[] FromInsOrder2;
                // VersionSeven also copies the customer's InvoicingChargesVatId. In every version,
                // DiscountRate and SecondDiscountRate must come back from this copy, because the
                // lines after it parse both.
                if (VersionSeven)
                {
                    ToInsOrder2 = new string[] {    "Id",
                                            "Name",
                                            "Civility",
                                            "IntracommunityVATNumber",
                                            "DiscountRate",
                                            "SecondDiscountRate",
                                            "InvoicingChargesVatId"
                                        };
                    FromInsOrder2 = new string[] {    "CustomerId",
                                            "CustomerName",
                                            "CustomerCivility",
                                            "CustomerIntracommunityVatNumber",
                                            "DiscountRate",
                                            "SecondDiscountRate",
                                             "InvoicingChargesVatId"
                                        };
                }
                else
                {
                    ToInsOrder2 = new string[] {    "Id",
                                            "Name",
                                            "Civility",
                                            "IntracommunityVATNumber",
                                            "DiscountRate",
                                            "SecondDiscountRate"
                                        };
                    FromInsOrder2 = new string[] {    "CustomerId",
                                            "CustomerName",
                                            "CustomerCivility",
                                            "CustomerIntracommunityVatNumber",
                                            "DiscountRate",
                                            "SecondDiscountRate"
                                        };
                }

                // Copies the customer's Id, name, civility, intracommunity VAT number and both
                // discount rates into the header keys listed in the second array.
                DsToFields("Customer", CustomerId, ToInsOrder2, FromInsOrder2, ref myNVC);

                myNVC.Add("InterestAmountVatExcluded", "0");
                myNVC.Add("InterestRate", "0");
                // VersionSevenB adds an empty SerialId; other versions send no such column.
                if (VersionSevenB)
                {
                    myNVC.Add("SerialId", "");
                }

                // Folds the two customer discounts into one rate applied in sequence: d1 + d2 ×
                // (100 − d1) / 100. With 10 and 5, this is 10 + 5 × 90 / 100 = 14.5, the same as
                // 10 % off followed by 5 % off. double.Parse uses the current culture and throws
                // if either key is missing, which ends in "PB".
                double newDiscountRate = double.Parse(myNVC["DiscountRate"]) + double.Parse(myNVC["SecondDiscountRate"]) * (100 - double.Parse(myNVC["DiscountRate"])) / 100;
                // The combined rate replaces DiscountRate on the header and feeds every line
                // discount and the complementary discount row. SecondDiscountRate is then removed
                // so the insert does not send it.
                myNVC["DiscountRate"] = newDiscountRate.ToString();

                myNVC.Remove("SecondDiscountRate");
                
                // The header must be inserted before any line, settlement or discount row, because
                // each of those carries its Id.
                strSQL = SqlIns("SaleDocument", myNVC);

                if (!TestOnly)
                    oNonQueryMsg(strSQL);

                #region packs

                string SaleDocumentId = "";
                // Reads back the server-generated Id by document number and type 8. In test mode
                // nothing was inserted, so SaleDocumentId stays empty for every later row and for
                // the update key.
                object oDocumentId = oScalar("SELECT Id FROM SaleDocument WHERE DocumentNumber='" + DocumentNumber + "' AND DocumentType='8'");
                if (!TestOnly)
                    SaleDocumentId = oDocumentId.ToString();
                #endregion

                // Running sums over the lines, written to the header by the update after the loop.
                double DocumentSumAmountVatExcluded = 0;
                double DocumentSumCostPrice = 0;
                double DocumentSumAmountVatExcludedWithDiscount = 0;

                double TotalAmountVatExcludedWithDiscountAndShipping = 0;
                double TotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax = 0;
                double VatAmountWithoutEcotax = 0;

                double VatAmount = 0;
                double AmountVatIncluded = 0;
                double TotalDueAmount = 0;

                double DetailVatAmount0_DetailAmountVatExcluded = 0;
                double DetailVatAmount0_DetailVatAmount = 0;
                double DetailVatAmount0_DetailAmountVatIncluded = 0;
                double DetailVatAmount0_DetailVatAmountWithoutDepositAmount = 0;              
                double DetailVatAmount0_VatAmountOnDebit = 0;
                double DetailVatAmount0_VatAmountOnDebitWithoutDeposit = 0;

                double EcoTaxAmountVatIncluded = 0;
                double EcotaxAmountVatExcluded = 0;
                double EcotaxVatAmount = 0;

                // Lines are numbered 100, 200, 300 and so on. The complementary discount row
                // reuses 100 as its own LineOrder.
                const int LineOrderInc = 100;
                int LineOrder = LineOrderInc;

                // One SaleDocumentLine per row of the first table. qte is the quantity, code the
                // item Id, and prix an optional net price excluding VAT that overrides the item's
                // own. An empty table still leaves a header with zero line sums and a
                // complementary discount row.
                foreach (DataRow drR in oDs.Tables[0].Rows)
                {
                    // The quantity keeps the comma decimal form for the calculation helpers and
                    // the Quantity columns; the stock update converts it separately to invariant
                    // form.
                    string tmpqte = drR["qte"].ToString().Replace('.', ',');
                    // Seeded with CommonFields like the header, then given the line's own columns.
                    NameValueCollection oNvc = new NameValueCollection(CommonFields);

                    oNvc.Add("Id", "NEWID()");
                    oNvc.Add("DocumentId", SaleDocumentId);
                    oNvc.Add("LineType", "2");
                    oNvc.Add("LineOrder", LineOrder.ToString());

                    //***********
                    string[] ToIns = {    "DesCom",
                                            "DesComClear",
                                            "Id", //ItemId
                                            "UnitId",
                                            "ManageStock",
                                            "PurchasePrice",
                                            "ChargeRate",
                                            "ChargeAmount",
                                            "CostPrice",
                                            "SalePriceVatExcluded",
                                            "SalePriceVatIncluded",
                                            "SalePriceVatExcluded",
                                            "SalePriceVatIncluded",
                                            "SalePriceVatExcluded",
                                            "SalePriceVatExcluded",
                                            "SalePriceVatIncluded",
                                            "SalePriceVatIncluded",
                                            "EcotaxId",
                                            "VatId",
                                            "VatAmount",
                                            "InterestRate",
                                            "InterestAmount",
                                            "InterestRate",
                                            "InterestAmount",
                                            "BrandRate",
                                            "InterestAmount"
                                        };
                    // Pairs by position with the item columns above. DesCom becomes Description,
                    // Id becomes ItemId, and SalePriceVatExcluded fills NetPriceVatExcluded along
                    // with several net amount keys that are replaced below. InterestRate and
                    // InterestAmount each fill two keys, so NetInterestRate and NetInterestAmount
                    // start from the item's stored values.
                    string[] FromIns = {    "Description",
                                            "DescriptionClear",
                                            "ItemId",
                                            "UnitId",
                                            "ManageStock",
                                            "PurchasePrice",
                                            "ChargeRate",
                                            "ChargeAmount",
                                            "CostPrice",
                                            "NetPriceVatExcluded", //SalePriceVatExcluded
                                            "NetPriceVatIncluded", //SalePriceVatIncluded
                                            "NetPriceVatExcludedWithDiscount", //SalePriceVatExcludedWithDiscount
                                            "NetPriceVatIncludedWithDiscount", //SalePriceVatIncludedWithDiscount
                                            "NetAmountVatExcluded", //SalePriceVatExcluded
                                            "NetAmountVatExcludedWithDiscount", //SalePriceVatExcludedWithDiscount
                                            "NetAmountVatIncluded", //SalePriceVatIncluded
                                            "NetAmountVatIncludedWithDiscount", //SalePriceVatIncludedWithDiscount
                                            "EcotaxId",
                                            "VatId",
                                            "VatAmount",
                                            "InterestRate",
                                            "InterestAmount",
                                            "NetInterestRate",
                                            "NetInterestAmount",
                                            "BrandRate",
                                            "TotalInterestAmount"
                                        };

                    // The lines below parse CostPrice and InterestRate from this copy, so both
                    // must be present. A parse failure ends the method in the catch, with the
                    // header and any earlier lines already written.
                    DsToFields("Item", drR["code"].ToString(), ToIns, FromIns, ref oNvc);


                    // A non-blank prix replaces the item's price, with '.' turned into ',' like
                    // the other values. SalePriceVatIncluded further down still takes the item's
                    // own NetPriceVatIncluded.
                    if (drR["prix"].ToString().Trim() != "")
                    {
                        oNvc["NetPriceVatExcluded"] = drR["prix"].ToString().Replace('.', ',').Trim();
                    }

                    // Line amount excluding VAT from unit price and quantity, and cost amount from
                    // CostPrice and quantity; neither is rounded at this point.
                    double NetAmountVatExcluded = CalculateNoRound(oNvc["NetPriceVatExcluded"], tmpqte);
                    double ChargeAmount = CalculateNoRound(oNvc["CostPrice"], tmpqte);

                    // Applies the combined discount to the line amount: 200 at 14.5 gives 200 −
                    // 200 × 14.5 / 100 = 171.
                    double NetAmountVatExcludedWithDiscount = (NetAmountVatExcluded) - (NetAmountVatExcluded * newDiscountRate / 100);
                    double NetAmountVatExcludedWithDiscount2 = CalculateNoRound(NetAmountVatExcludedWithDiscount.ToString(), "1");
                    double NetAmountVatExcludedWithDiscount3 = CalculateNoRound(NetAmountVatExcludedWithDiscount.ToString(), "1");

                    // VAT on the discounted line amount at the document's default rate; adding it
                    // gives the discounted amount including VAT, which is summed into the document
                    // totals.
                    double VatAmount2 = VatCalculateNoRound(NetAmountVatExcludedWithDiscount2.ToString(), myNVC["DetailVatAmount0_DetailVatRate"]);
                    double VatAmount3 = VatCalculateNoRound(NetAmountVatExcludedWithDiscount2.ToString(), myNVC["DetailVatAmount0_DetailVatRate"]);
                    double NetAmountVatIncludedWithDiscount = NetAmountVatExcludedWithDiscount2 + VatAmount3;
                    double NetPriceVatIncludedWithDiscount = NetAmountVatIncludedWithDiscount;

                    double NetAmountVatIncludedWithDiscount2 = NetAmountVatExcludedWithDiscount2;
                    double VatAmount4 = VatAmount3;
                    double NetAmountVatIncludedWithDiscount3 = NetAmountVatIncludedWithDiscount;
                    double VatAmount5 = VatAmount3;
                    double VatAmount6 = VatAmount3;
                    double VatAmount7 = VatAmount3;

                    // Two VAT-included line amounts: without discount, stored unrounded as
                    // NetAmountVatIncluded, and with discount, stored rounded as
                    // NetAmountVatIncludedWithDiscount.
                    double NetAmountVatIncludedWithoutDiscount = NetAmountVatExcluded + VatCalculateNoRound(NetAmountVatExcluded.ToString(), myNVC["DetailVatAmount0_DetailVatRate"]);
                    double NetAmountVatIncludedWithDiscount4 = NetAmountVatExcludedWithDiscount + VatCalculateNoRound(NetAmountVatExcludedWithDiscount.ToString(), myNVC["DetailVatAmount0_DetailVatRate"]);


                    // Unit-level figures from the one-unit price. A unit price of 100 at 14.5
                    // gives a discounted unit of 85.5, and the VAT-included versions add VAT at
                    // the default rate.
                    double NetAmountVatExcluded2 = CalculateNoRound(oNvc["NetPriceVatExcluded"], "1");
                    double NetAmountVatExcludedWithDiscount_Unit = NetAmountVatExcluded2 - (NetAmountVatExcluded2 * newDiscountRate / 100);
                    double NetAmountVatIncludedWithDiscount_Unit = NetAmountVatExcludedWithDiscount_Unit + VatCalculateNoRound(NetAmountVatExcludedWithDiscount_Unit.ToString(), myNVC["DetailVatAmount0_DetailVatRate"]);
                    double NetAmountVatIncludedWhithoutDiscount_Unit = NetAmountVatExcluded2 + VatCalculateNoRound(NetAmountVatExcluded2.ToString(), myNVC["DetailVatAmount0_DetailVatRate"]);


                    // The line's VatAmount is the VAT on the discounted unit price times the
                    // quantity, computed from the unit figure rather than from the line amount.
                    double mAmountVatAmount = CalculateNoRound(NetAmountVatExcludedWithDiscount_Unit.ToString(), tmpqte);
                    mAmountVatAmount = VatCalculateNoRound(mAmountVatAmount.ToString(), myNVC["DetailVatAmount0_DetailVatRate"]);
                    // The discounted unit price times quantity, and its VAT-included sum, fill the
                    // RealNet…FinancialDiscount columns after rounding to two places.
                    double NetAmountVatExcludedWithDiscountandFinancialDiscount = CalculateNoRound(NetAmountVatExcludedWithDiscount_Unit.ToString(), tmpqte);
                    double NetAmountVatIncludedWithDiscountandfinancialDiscount = NetAmountVatExcludedWithDiscountandFinancialDiscount +
                        VatCalculateNoRound(NetAmountVatExcludedWithDiscountandFinancialDiscount.ToString(), myNVC["DetailVatAmount0_DetailVatRate"]);

                    // Unit margin is the discounted unit price minus the unit cost. When CostPrice
                    // is above zero, the rate is 100 × margin / cost; for example, 85.5 against a
                    // cost of 60 gives a margin of 25.5 and a rate of 42.5. At zero or below, the
                    // item's stored InterestRate is kept and no division by the cost happens.
                    double InterestAmount = NetAmountVatExcludedWithDiscount_Unit - CalculateNoRound(oNvc["CostPrice"], "1");
                    double InterestRate = double.Parse(oNvc["InterestRate"]);

                    if (double.Parse(oNvc["CostPrice"]) > 0)
                        InterestRate = (100 * (InterestAmount / CalculateNoRound(oNvc["CostPrice"], "1")));

                    // Multiplies the item's stored NetInterestAmount by the quantity. It must stay
                    // ahead of the assignment below that overwrites NetInterestAmount, or it would
                    // read the new margin instead.
                    double TotalInterestAmount = CalculateNoRound(oNvc["NetInterestAmount"], tmpqte);

                    // Only these figures are rounded to two places for storage; the unrounded ones
                    // go to other columns and to the document sums.
                    NetAmountVatExcludedWithDiscountandFinancialDiscount = System.Math.Round(NetAmountVatExcludedWithDiscountandFinancialDiscount, 2);
                    NetAmountVatIncludedWithDiscountandfinancialDiscount = System.Math.Round(NetAmountVatIncludedWithDiscountandfinancialDiscount, 2);
                    TotalInterestAmount = System.Math.Round(TotalInterestAmount, 2);

                    // Indexer assignment replaces the values copied from the item and adds any
                    // missing key. NetAmountVatExcluded, NetAmountVatIncluded and VatAmount stay
                    // unrounded, while the discounted amounts and unit prices are rounded to two
                    // places.
                    oNvc["TotalDiscountRate"] = newDiscountRate.ToString();
                    oNvc["NetAmountVatExcluded"] = NetAmountVatExcluded.ToString();
                    oNvc["NetAmountVatExcludedWithDiscount"] = System.Math.Round(NetAmountVatExcludedWithDiscount, 2).ToString();
                    oNvc["NetAmountVatIncluded"] = NetAmountVatIncludedWithoutDiscount.ToString();
                    oNvc["NetAmountVatIncludedWithDiscount"] = System.Math.Round(NetAmountVatIncludedWithDiscount4, 2).ToString();
                    oNvc["NetPriceVatIncludedWithDiscount"] = System.Math.Round(NetAmountVatIncludedWithDiscount_Unit, 2).ToString();
                    oNvc["VatAmount"] = mAmountVatAmount.ToString();
                    oNvc["NetInterestRate"] = InterestRate.ToString();
                    oNvc["NetInterestAmount"] = InterestAmount.ToString();
                    oNvc["TotalInterestAmount"] = TotalInterestAmount.ToString();
                    oNvc["NetPriceVatExcludedWithDiscount"] = System.Math.Round(NetAmountVatExcludedWithDiscount_Unit, 2).ToString();

                    // Quantity, RealQuantity and RemainingQuantityToDeliver all take the line
                    // quantity; OrderedQuantity and DeliveredQuantity start at 0.
                    oNvc.Add("IsReferencedItem", "True");
                    oNvc.Add("Quantity", tmpqte);
                    oNvc.Add("RealQuantity", tmpqte);
                    oNvc.Add("StorehouseId", StorehouseId);
                    oNvc.Add("NomenclatureLevel", "0");
                    oNvc.Add("IsPrintable", "1");
                    oNvc.Add("QuantityDecimalNumber", "0");
                    oNvc.Add("HasTrackingDispatch", "False");
                    oNvc.Add("PricesDecimalNumber", "2");
                    oNvc.Add("IsManagedByCountermark", "False");
                    oNvc.Add("IsCountermarkInitiated", "False");
                    oNvc.Add("UnitEcotaxAmountVatExcluded", "0");
                    oNvc.Add("UnitEcotaxAmountVatIncluded", "0");
                    oNvc.Add("EcotaxAmountVatExcluded", "0");
                    oNvc.Add("EcotaxAmountVatIncluded", "0");

                    // Each line gets today's date at midnight as its delivery date, independent of
                    // the header DeliveryDate passed by the caller.
                    oNvc.Add("DeliveryDate", DateTime.Now.ToString("dd/MM/yyyy 00:00:00"));
                    oNvc.Add("DeliveryState", "0");
                    oNvc.Add("OrderedQuantity", "0");
                    oNvc.Add("DeliveredQuantity", "0");

                    oNvc.Add("RemainingQuantityToDeliver", tmpqte);
                    // VersionSix and VersionSixB also carry the quantity left to invoice.
                    if ( VersionSix || VersionSixB)
                    {
                        oNvc.Add("RemainingQuantityToInvoice", tmpqte);
                    }

                    oNvc.Add("VatMode", "1");
                    oNvc.Add("NumberOfItemByPackage", "0");
                    oNvc.Add("Volume", "0");
                    oNvc.Add("Weight", "0");
                    oNvc.Add("NetWeight", "0");
                    oNvc.Add("UseComponentVat", "False");
                    // VersionSevenB lines carry no distribution percentage columns.
                    if (!VersionSevenB)
                    {
                        oNvc.Add("ComponentDistributionPercentage", "0");
                        oNvc.Add("DistributionPercentage", "0");
                    }
                    // The Real* columns keep the full precision of the amounts computed above,
                    // while the matching keys set earlier hold rounded values.
                    oNvc.Add("RealNetAmountVatExcluded", NetAmountVatExcluded.ToString());
                    oNvc.Add("RealNetAmountVatExcludedWithDiscount", NetAmountVatExcludedWithDiscount.ToString());
                    oNvc.Add("RealNetAmountVatIncluded", NetAmountVatIncludedWithoutDiscount.ToString());
                    oNvc.Add("RealNetAmountVatIncludedWithDiscount", NetAmountVatIncludedWithDiscount4.ToString());
                    oNvc.Add("RealNetAmountVatExcludedWithDiscountAndFinancialDiscount", NetAmountVatExcludedWithDiscountandFinancialDiscount.ToString());
                    oNvc.Add("RealNetAmountVatIncludedWithDiscountAndFinancialDiscount", NetAmountVatIncludedWithDiscountandfinancialDiscount.ToString());
                    // Three discount slots, all with zero amounts; slot 0 has DiscountType 1, and
                    // slots 1 and 2 have an empty type.
                    oNvc.Add("Discounts0_UnitDiscountRate", "0");
                    oNvc.Add("Discounts0_UnitDiscountAmountVatExcluded", "0");
                    oNvc.Add("Discounts0_UnitDiscountAmountVatIncluded", "0");
                    oNvc.Add("Discounts0_DiscountType", "1");
                    oNvc.Add("Discounts1_UnitDiscountRate", "0");
                    oNvc.Add("Discounts1_UnitDiscountAmountVatExcluded", "0");
                    oNvc.Add("Discounts1_UnitDiscountAmountVatIncluded", "0");
                    oNvc.Add("Discounts1_DiscountType", "");
                    oNvc.Add("Discounts2_UnitDiscountRate", "0");
                    oNvc.Add("Discounts2_UnitDiscountAmountVatExcluded", "0");
                    oNvc.Add("Discounts2_UnitDiscountAmountVatIncluded", "0");
                    oNvc.Add("Discounts2_DiscountType", "");
                    // With no parent discount, the parent-discount values equal the undiscounted
                    // amounts and prices.
                    oNvc.Add("RealNetAmountVatExcludedWithParentDiscount", NetAmountVatExcluded.ToString());
                    oNvc.Add("RealNetAmountVatIncludedWithParentDiscount", NetAmountVatIncludedWithoutDiscount.ToString());                    
                    oNvc.Add("NetPriceVatExcludedWithParentDiscount", oNvc["NetPriceVatExcluded"]);
                    oNvc.Add("NetPriceVatIncludedWithParentDiscount", NetAmountVatIncludedWhithoutDiscount_Unit.ToString());
                    oNvc.Add("NotIncluded", "False");
                    // SalePriceVatExcluded takes the final NetPriceVatExcluded, so a
                    // caller-supplied prix also becomes the sale price.
                    oNvc.Add("SalePriceVatExcluded", oNvc["NetPriceVatExcluded"]);
                    oNvc.Add("SalePriceVatIncluded", oNvc["NetPriceVatIncluded"]);
                    oNvc.Add("IsPriceListApplied", "False");
                    oNvc.Add("CanApplyPriceListOnComponent", "False");
                    oNvc.Add("sysEditCounter", "1");

                    // EcoTaxAm
                    string EcoTaxAm = "";
                    // Reads the VAT-included ecotax for the item's EcotaxId from the
                    // AmountVatInclued column. With no result or an empty one, the line keeps the
                    // zero ecotax values added above and adds nothing to the document ecotax sums.
                    object EcoTaxOut = oScalar("SELECT AmountVatInclued FROM Ecotax WHERE Id='" + oNvc["EcotaxId"] + "'");

                    if (EcoTaxOut != null && EcoTaxOut.ToString() != "")
                    {
                        EcoTaxAm = EcoTaxOut.ToString();
                        oNvc["UnitEcotaxAmountVatIncluded"] = EcoTaxAm;
                        // Removes VAT from the VAT-included ecotax at the document rate, taking
                        // Calculate(x, "1") as the value x. For 1.20 at a rate of 20, this gives
                        // 100 × 1.20 / 120 = 1.00 per unit, which is then multiplied by the
                        // quantity.
                        double tmpEco = 100 * (Calculate(EcoTaxAm, "1") / (100 + Calculate(myNVC["DetailVatAmount0_DetailVatRate"], "1")));
                        double tmpEcoQ = Calculate(tmpEco.ToString(), tmpqte);
                        EcoTaxAmountVatIncluded = EcoTaxAmountVatIncluded + Calculate(EcoTaxAm, tmpqte);
                        EcotaxAmountVatExcluded = EcotaxAmountVatExcluded + tmpEcoQ;

                        // The document sums already took the unrounded values; only the line's own
                        // columns get the two-place rounded figures.
                        tmpEco = System.Math.Round(tmpEco, 2);
                        tmpEcoQ = System.Math.Round(tmpEcoQ, 2);

                        oNvc["UnitEcotaxAmountVatExcluded"] = tmpEco.ToString();
                        oNvc["EcotaxAmountVatIncluded"] = Calculate(EcoTaxAm, tmpqte).ToString();
                        oNvc["EcotaxAmountVatExcluded"] = tmpEcoQ.ToString();

                    }

                    if (!TestOnly)
                    {
                        // Re-parses the comma-decimal quantity and writes it with the invariant
                        // culture, so the SQL receives "2.5" rather than "2,5". The Item row and
                        // every StockItem row of that item lose the quantity from VirtualStock and
                        // gain it in OrderedQuantity; this happens before the line itself is
                        // inserted.
                        string SqlQte = double.Parse(tmpqte).ToString(CultureInfo.InvariantCulture);
                        oNonQuery("UPDATE Item SET VirtualStock=VirtualStock - " + SqlQte + ", OrderedQuantity=OrderedQuantity + " + SqlQte + " WHERE Id='" + oNvc["ItemId"] + "'");                        
                        oNonQuery("UPDATE StockItem SET VirtualStock=VirtualStock - " + SqlQte + ", OrderedQuantity=OrderedQuantity + " + SqlQte + " WHERE ItemId='" + oNvc["ItemId"] + "'");                        
                    }

                    // The line insert uses the same ItemId that the stock updates just targeted.
                    strSQL = SqlIns("SaleDocumentLine", oNvc);
                    if (!TestOnly)
                        oNonQuery(strSQL);


                    // Header sums: undiscounted amount, cost through the three-argument Calculate,
                    // and discounted amount, each unrounded.
                    DocumentSumAmountVatExcluded = DocumentSumAmountVatExcluded + NetAmountVatExcluded;
                    DocumentSumCostPrice = DocumentSumCostPrice + Calculate(oNvc["CostPrice"], tmpqte, false);
                    DocumentSumAmountVatExcludedWithDiscount = DocumentSumAmountVatExcludedWithDiscount + NetAmountVatExcludedWithDiscount;

                    TotalAmountVatExcludedWithDiscountAndShipping = TotalAmountVatExcludedWithDiscountAndShipping + NetAmountVatExcludedWithDiscount2;
                    TotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax = TotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax + NetAmountVatExcludedWithDiscount3;
                    VatAmountWithoutEcotax = VatAmountWithoutEcotax + VatAmount2;

                    // VAT-included and due amounts are summed from each line's discounted
                    // VAT-included amount.
                    VatAmount = VatAmount + VatAmount3;
                    AmountVatIncluded = AmountVatIncluded + NetAmountVatIncludedWithDiscount;
                    TotalDueAmount = TotalDueAmount + NetPriceVatIncludedWithDiscount;

                    DetailVatAmount0_DetailAmountVatExcluded = DetailVatAmount0_DetailAmountVatExcluded + NetAmountVatIncludedWithDiscount2;
                    DetailVatAmount0_DetailVatAmount = DetailVatAmount0_DetailVatAmount + VatAmount4;
                    DetailVatAmount0_DetailAmountVatIncluded = DetailVatAmount0_DetailAmountVatIncluded + NetAmountVatIncludedWithDiscount3;
                    DetailVatAmount0_DetailVatAmountWithoutDepositAmount = DetailVatAmount0_DetailVatAmountWithoutDepositAmount + VatAmount5;
                    DetailVatAmount0_VatAmountOnDebit = DetailVatAmount0_VatAmountOnDebit + VatAmount6;
                    DetailVatAmount0_VatAmountOnDebitWithoutDeposit = DetailVatAmount0_VatAmountOnDebitWithoutDeposit + VatAmount7;

                    // Steps to the next LineOrder: 100, 200, 300.
                    LineOrder = LineOrder + LineOrderInc;
                }

                // ajout frais de port
                TotalAmountVatExcludedWithDiscountAndShipping = Calculate(TotalAmountVatExcludedWithDiscountAndShipping.ToString(), "1", myNVC["ShippingAmountVatExcluded"]);
                // The shipping amount excluding VAT is joined to both totals through the
                // three-argument Calculate. The document VAT is then computed once on those
                // shipping-inclusive totals at the default rate, and the VAT-included amount and
                // due amount follow from that single computation.
                TotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax = Calculate(TotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax.ToString(), "1", myNVC["ShippingAmountVatExcluded"]);
                VatAmountWithoutEcotax = VatCalculate(TotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax.ToString(), myNVC["DetailVatAmount0_DetailVatRate"]);
                VatAmount = VatCalculate(TotalAmountVatExcludedWithDiscountAndShipping.ToString(), myNVC["DetailVatAmount0_DetailVatRate"]);
                AmountVatIncluded = Calculate(TotalAmountVatExcludedWithDiscountAndShipping.ToString(), "1", VatAmount.ToString());
                TotalDueAmount = AmountVatIncluded;
                // Since only one VAT rate is used, slot 0 of the VAT detail carries the document
                // totals.
                DetailVatAmount0_DetailAmountVatExcluded = TotalAmountVatExcludedWithDiscountAndShipping;
                DetailVatAmount0_DetailVatAmount = VatAmountWithoutEcotax;
                DetailVatAmount0_DetailAmountVatIncluded = AmountVatIncluded;
                DetailVatAmount0_DetailVatAmountWithoutDepositAmount = VatAmountWithoutEcotax;
                DetailVatAmount0_VatAmountOnDebit = VatAmountWithoutEcotax;
                DetailVatAmount0_VatAmountOnDebitWithoutDeposit = VatAmountWithoutEcotax;

                // apply global discount rate
                double DetailVatAmount0_DiscountAmount = VatCalculate(DocumentSumAmountVatExcluded.ToString(), myNVC["DiscountRate"]);
                // The financial discount rate is 0, so the amount with financial discount equals
                // the shipping-inclusive total excluding VAT.
                double AmountWithFinancialDiscount = TotalAmountVatExcludedWithDiscountAndShipping;

                // Rounded to two places only here, just before it is written by the update.
                DocumentSumAmountVatExcludedWithDiscount = System.Math.Round(DocumentSumAmountVatExcludedWithDiscount, 2);
                // Ecotax VAT is the gap between the VAT-included and VAT-excluded ecotax sums, for
                // example 1.20 − 1.00 = 0.20.
                EcotaxVatAmount = EcoTaxAmountVatIncluded - EcotaxAmountVatExcluded;

                // Settlements are written only when both arrays are given. A slot counts when it
                // has a payment type id and an amount that is neither empty nor "0".
                if (ReglementId != null && ReglementMontant != null)
                {
                    // ajout reglement
                    for (int i = 0; i < 3; i++)
                    {
                        if (ReglementId[i] != "" && ReglementMontant[i] != "0" && ReglementMontant[i] != "")
                        {
                            // Parsed like the deposit sum above. Subtracting it makes the due
                            // amount written by the update net of these deposits, while
                            // AmountVatIncluded is not.
                            double Montant = double.Parse(ReglementMontant[i].Replace('.', ','));
                            TotalDueAmount -= Montant;

                            // Each settlement is a deposit linked to this order through
                            // AssociatedOrderId and dated by the database's CURRENT_TIMESTAMP.
                            // Amount and RemainingAmount take the comma form of the caller's text.
                            NameValueCollection settlement = new NameValueCollection(CommonFields);
                            settlement.Add("Id", "NEWID()");
                            settlement.Add("ThirdId", CustomerId);
                            settlement.Add("SettlementDate", "CURRENT_TIMESTAMP");
                            settlement.Add("PaymentTypeId", ReglementId[i]);
                            settlement.Add("Amount", ReglementMontant[i].Replace('.', ','));
                            settlement.Add("RemainingAmount", ReglementMontant[i].Replace('.', ','));
                            settlement.Add("CurrencyRemainingAmount", "0");
                            settlement.Add("ValidationState", "0");
                            settlement.Add("IsLiquidated", "False");
                            settlement.Add("LiquidationAmount", "0");
                            settlement.Add("TransferedLiquidationAmount", "0");
                            settlement.Add("LiquidationAccountingTransferState", "0");
                            settlement.Add("AccountingTransferMode", "1");
                            settlement.Add("AssociatedOrderId", SaleDocumentId);
                            settlement.Add("CurrencyConversionRate", "0");
                            settlement.Add("CurrencyAmount", "0");
                            settlement.Add("CurrencyExchangeDifference", "False");
                            settlement.Add("PreviousLiquidationType", "0");
                            settlement.Add("IsDeposit", "True");

                            strSQL = SqlIns("SaleSettlement", settlement);

                            if (!TestOnly)
                            {
                                oNonQuery(strSQL);
                                // The customer's CurrentAmount falls by the settled amount, which
                                // is formatted with the invariant culture so the SQL receives a
                                // '.' decimal.
                                oNonQuery("UPDATE Customer SET CurrentAmount=CurrentAmount - " + Montant.ToString(CultureInfo.InvariantCulture) + " WHERE Id='" + SafeCustomerId + "'");
                            }
                            else
                            {
                                // In test mode, the settlement collection is shown instead of
                                // being written.
                                ShowNVC(settlement);
                            }
                        }
                    }
                }


                #region pack totals



                // Includes ecotaxes
                bool ecoTaxesIncluded = false;
                // Reads the IncludeEcoTaxToDueAmount option. Only the exact text "True" includes
                // ecotax; a missing option or any other value leaves it out. The header was
                // inserted with IsEcotaxAmountIncludedToDueAmount set to False in both cases.
                object generalOption = oScalar("SELECT OptionValue FROM EbpSysOptions WHERE OptionName = 'SaleDocumentOptions.IncludeEcoTaxToDueAmount'");
                if (generalOption == null)
                {
                    ecoTaxesIncluded = false;
                }
                else if (generalOption.ToString() == "True")
                {
                    ecoTaxesIncluded = true;
                }
                else
                {
                    ecoTaxesIncluded = false;
                }

                

                #region SaleDocument UPD
                // The update collection is not seeded with CommonFields, so only the columns
                // listed here change.
                NameValueCollection myUpd = new NameValueCollection();

                myUpd.Add("AmountVatExcluded", DocumentSumAmountVatExcluded.ToString());
                myUpd.Add("CostPrice", DocumentSumCostPrice.ToString());

                myUpd.Add("DiscountAmount", DetailVatAmount0_DiscountAmount.ToString());

                myUpd.Add("AmountWithFinancialDiscount", AmountWithFinancialDiscount.ToString());

                myUpd.Add("AmountVatExcludedWithDiscount", DocumentSumAmountVatExcludedWithDiscount.ToString());

                myUpd.Add("AmountVatExcludedWithDiscountAndShipping", TotalAmountVatExcludedWithDiscountAndShipping.ToString());

                myUpd.Add("AmountVatExcludedWithDiscountAndShippingWithoutEcotax", TotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax.ToString());

                myUpd.Add("VatAmountWithoutEcotax", VatAmountWithoutEcotax.ToString());

                // Without the option, VAT, the VAT-included amount, the due amount and the
                // remaining amount all exclude ecotax. With it, the ecotax VAT-included sum is
                // added to each, and its VAT share is added to VatAmount; a VAT of 34.20 and an
                // ecotax VAT of 0.20 give 34.40. Only VatAmount is rounded to two places.
                if (!ecoTaxesIncluded)
                {
                    myUpd.Add("VatAmount", Math.Round(VatAmount,2).ToString());

                    myUpd.Add("AmountVatIncluded", AmountVatIncluded.ToString());

                    myUpd.Add("TotalDueAmount", TotalDueAmount.ToString());

                    myUpd.Add("DetailVatAmount0_DetailAmountVatIncluded", DetailVatAmount0_DetailAmountVatIncluded.ToString());

                    // RemainingAmountToDeliver equals the VAT-included amount and is not reduced
                    // by deposits.
                    myUpd.Add("RemainingAmountToDeliver", AmountVatIncluded.ToString());
                }
                else
                {
                    myUpd.Add("VatAmount", Math.Round(VatAmount + EcotaxVatAmount, 2).ToString());
                    myUpd.Add("AmountVatIncluded", (AmountVatIncluded + EcoTaxAmountVatIncluded).ToString());
                    myUpd.Add("TotalDueAmount", (TotalDueAmount + EcoTaxAmountVatIncluded).ToString());
                    myUpd.Add("DetailVatAmount0_DetailAmountVatIncluded", (DetailVatAmount0_DetailAmountVatIncluded + EcoTaxAmountVatIncluded).ToString());
                    myUpd.Add("RemainingAmountToDeliver", (AmountVatIncluded + EcoTaxAmountVatIncluded).ToString());
                }



                // Slot-0 amounts and the ecotax sums are written the same way whatever the option
                // says.
                myUpd.Add("DetailVatAmount0_DetailAmountVatExcluded", DetailVatAmount0_DetailAmountVatExcluded.ToString());

                myUpd.Add("DetailVatAmount0_DetailVatAmount", DetailVatAmount0_DetailVatAmount.ToString());

                myUpd.Add("DetailVatAmount0_DetailVatAmountWithoutDepositAmount", DetailVatAmount0_DetailVatAmountWithoutDepositAmount.ToString());

                myUpd.Add("DetailVatAmount0_VatAmountOnDebit", DetailVatAmount0_VatAmountOnDebit.ToString());

                myUpd.Add("DetailVatAmount0_VatAmountOnDebitWithoutDeposit", DetailVatAmount0_VatAmountOnDebitWithoutDeposit.ToString());

                myUpd.Add("EcoTaxAmountVatIncluded", EcoTaxAmountVatIncluded.ToString());

                myUpd.Add("EcotaxAmountVatExcluded", EcotaxAmountVatExcluded.ToString());

                myUpd.Add("EcotaxVatAmount", EcotaxVatAmount.ToString());

                myUpd.Add("DetailVatAmount0_EcotaxAmountVatExcluded", EcotaxAmountVatExcluded.ToString());

                myUpd.Add("DetailVatAmount0_EcotaxAmountVatIncluded", EcoTaxAmountVatIncluded.ToString());

                myUpd.Add("DetailVatAmount0_EcotaxVatAmount", EcotaxVatAmount.ToString());


                
                // SqlUpd targets the header by SaleDocumentId; in test mode, the values are shown
                // instead.
                strSQL = SqlUpd("SaleDocument", myUpd, SaleDocumentId);

                if (!TestOnly)
                    oNonQuery(strSQL);
                else
                    ShowNVC(myUpd);
                #endregion

                #region ComplementaryDiscount


                // One complementary discount row per document, carrying the combined rate and the
                // discount amount, even when both are zero.
                NameValueCollection myDiscount = new NameValueCollection(CommonFields);

                myDiscount.Add("Id", "NEWID()");
                myDiscount.Add("DocumentId", SaleDocumentId);
                // Uses 100, the same value as the first line's LineOrder.
                myDiscount.Add("LineOrder", LineOrderInc.ToString());
                myDiscount.Add("Rate", myNVC["DiscountRate"]);
                myDiscount.Add("Amount", DetailVatAmount0_DiscountAmount.ToString());
                myDiscount.Add("DiscountType", "1");

                strSQL = SqlIns("SaleDocumentComplementaryDiscount", myDiscount);
                if (!TestOnly)
                    oNonQuery(strSQL);
                #endregion

                // VersionSixB only: a SaleDocumentEx row sharing the header's Id, with every
                // furniture ecotax figure set to zero for the header and for VAT detail slots 0 to
                // 5. It is built without CommonFields.
                if (VersionSixB)
                {
                    #region SaleDocumentEx
                    NameValueCollection myNvcex = new NameValueCollection();
                    myNvcex.Add("Id", SaleDocumentId);

                    myNvcex.Add("EcotaxFurnitureAmountVatExcluded", "0");
                    myNvcex.Add("EcotaxFurnitureVatAmount", "0");
                    myNvcex.Add("EcotaxFurnitureAmountVatIncluded", "0");
                    myNvcex.Add("EcotaxFurnitureAmountVatExcludedIncludedToDueAmount", "0");
                    myNvcex.Add("EcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                    myNvcex.Add("EcotaxFurnitureAmountIncludedToDueAmount", "0");
                    myNvcex.Add("CurrencyEcotaxFurnitureVatAmount", "0");
                    myNvcex.Add("CurrencyEcotaxFurnitureAmountVatExcluded", "0");
                    myNvcex.Add("CurrencyEcotaxFurnitureAmountVatIncluded", "0");
                    myNvcex.Add("CurrencyEcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                    myNvcex.Add("CurrencyEcotaxFurnitureAmountVatExcludedIncludedToDueAmount", "0");
                    myNvcex.Add("CurrencyEcotaxFurnitureAmountIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount0_EcotaxFurnitureAmountVatExcluded", "0");
                    myNvcex.Add("DetailVatAmount0_EcotaxFurnitureAmountVatIncluded", "0");
                    myNvcex.Add("DetailVatAmount0_EcotaxFurnitureVatAmount", "0");
                    myNvcex.Add("DetailVatAmount0_TaxFurnitAmountVatExcludedIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount0_TaxFurnitAmountVatIncludedIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount0_EcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount0_CurrencyEcotaxFurnitureAmountVatExcluded", "0");
                    myNvcex.Add("DetailVatAmount0_CurrencyEcotaxFurnitureAmountVatIncluded", "0");
                    myNvcex.Add("DetailVatAmount0_CurrencyEcotaxFurnitureVatAmount", "0");
                    myNvcex.Add("DetailVatAmount0_CurTaxFurnitAmountVatExcludIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount0_CurTaxFurnitAmountVatIncludIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount0_CurEcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount1_EcotaxFurnitureAmountVatExcluded", "0");
                    myNvcex.Add("DetailVatAmount1_EcotaxFurnitureAmountVatIncluded", "0");
                    myNvcex.Add("DetailVatAmount1_EcotaxFurnitureVatAmount", "0");
                    myNvcex.Add("DetailVatAmount1_TaxFurnitAmountVatExcludedIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount1_TaxFurnitAmountVatIncludedIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount1_EcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount1_CurrencyEcotaxFurnitureAmountVatExcluded", "0");
                    myNvcex.Add("DetailVatAmount1_CurrencyEcotaxFurnitureAmountVatIncluded", "0");
                    myNvcex.Add("DetailVatAmount1_CurrencyEcotaxFurnitureVatAmount", "0");
                    myNvcex.Add("DetailVatAmount1_CurTaxFurnitAmountVatExcludIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount1_CurTaxFurnitAmountVatIncludIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount1_CurEcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount2_EcotaxFurnitureAmountVatExcluded", "0");
                    myNvcex.Add("DetailVatAmount2_EcotaxFurnitureAmountVatIncluded", "0");
                    myNvcex.Add("DetailVatAmount2_EcotaxFurnitureVatAmount", "0");
                    myNvcex.Add("DetailVatAmount2_TaxFurnitAmountVatExcludedIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount2_TaxFurnitAmountVatIncludedIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount2_EcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount2_CurrencyEcotaxFurnitureAmountVatExcluded", "0");
                    myNvcex.Add("DetailVatAmount2_CurrencyEcotaxFurnitureAmountVatIncluded", "0");
                    myNvcex.Add("DetailVatAmount2_CurrencyEcotaxFurnitureVatAmount", "0");
                    myNvcex.Add("DetailVatAmount2_CurTaxFurnitAmountVatExcludIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount2_CurTaxFurnitAmountVatIncludIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount2_CurEcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount3_EcotaxFurnitureAmountVatExcluded", "0");
                    myNvcex.Add("DetailVatAmount3_EcotaxFurnitureAmountVatIncluded", "0");
                    myNvcex.Add("DetailVatAmount3_EcotaxFurnitureVatAmount", "0");
                    myNvcex.Add("DetailVatAmount3_TaxFurnitAmountVatExcludedIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount3_TaxFurnitAmountVatIncludedIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount3_EcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount3_CurrencyEcotaxFurnitureAmountVatExcluded", "0");
                    myNvcex.Add("DetailVatAmount3_CurrencyEcotaxFurnitureAmountVatIncluded", "0");
                    myNvcex.Add("DetailVatAmount3_CurrencyEcotaxFurnitureVatAmount", "0");
                    myNvcex.Add("DetailVatAmount3_CurTaxFurnitAmountVatExcludIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount3_CurTaxFurnitAmountVatIncludIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount3_CurEcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount4_EcotaxFurnitureAmountVatExcluded", "0");
                    myNvcex.Add("DetailVatAmount4_EcotaxFurnitureAmountVatIncluded", "0");
                    myNvcex.Add("DetailVatAmount4_EcotaxFurnitureVatAmount", "0");
                    myNvcex.Add("DetailVatAmount4_TaxFurnitAmountVatExcludedIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount4_TaxFurnitAmountVatIncludedIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount4_EcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount4_CurrencyEcotaxFurnitureAmountVatExcluded", "0");
                    myNvcex.Add("DetailVatAmount4_CurrencyEcotaxFurnitureAmountVatIncluded", "0");
                    myNvcex.Add("DetailVatAmount4_CurrencyEcotaxFurnitureVatAmount", "0");
                    myNvcex.Add("DetailVatAmount4_CurTaxFurnitAmountVatExcludIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount4_CurTaxFurnitAmountVatIncludIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount4_CurEcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount5_EcotaxFurnitureAmountVatExcluded", "0");
                    myNvcex.Add("DetailVatAmount5_EcotaxFurnitureAmountVatIncluded", "0");
                    myNvcex.Add("DetailVatAmount5_EcotaxFurnitureVatAmount", "0");
                    myNvcex.Add("DetailVatAmount5_TaxFurnitAmountVatExcludedIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount5_TaxFurnitAmountVatIncludedIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount5_EcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount5_CurrencyEcotaxFurnitureAmountVatExcluded", "0");
                    myNvcex.Add("DetailVatAmount5_CurrencyEcotaxFurnitureAmountVatIncluded", "0");
                    myNvcex.Add("DetailVatAmount5_CurrencyEcotaxFurnitureVatAmount", "0");
                    myNvcex.Add("DetailVatAmount5_CurTaxFurnitAmountVatExcludIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount5_CurTaxFurnitAmountVatIncludIncludedToDueAmount", "0");
                    myNvcex.Add("DetailVatAmount5_CurEcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                                        
                    strSQL = SqlIns("SaleDocumentEx", myNvcex);

                    if (!TestOnly)
                        oNonQuery(strSQL);
                    #endregion
                }                
                #endregion
                // Reached only when every statement in the try block ran.
                Result = "OK";
            }
            catch (Exception e)
            {
                // Logs under "InsCM" and returns "PB". This handler does not undo statements
                // already executed, so advanced counters and any header, lines, stock changes or
                // settlements written before the failure remain.
                Log("InsCM", e);
                Result = "PB";
            }

            // Returns "OK" or "PB"; the CheckAdd message leaves through the early return near the
            // top.
            return Result;
        }
        #endregion
    }
}
