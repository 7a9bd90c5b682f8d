/*
 * Turns the quantities picked on a handheld device, given as rows of oDs with code, qte and lot
 * columns, into a delivery note for an existing customer order, and returns either a French error
 * message or "OK". InsBLCM_STR first checks the order and the lot or serial stock, then works out
 * in memory how the picked quantities settle the order's open lines, and only after that numbers
 * and inserts the note header. It then writes a comment line, the order's leading annex lines, one
 * line per picked row with its stock movement and order-line links, any settlements, and the
 * remaining annex lines. Last, it overwrites the header totals with the sums built from the lines
 * and sets the order's delivery state. SqlNumber turns comma-decimal quantity strings into
 * invariant SQL literals for the stock and order updates.
 */
using System;
using System.Collections.Generic;
using System.Text; // Pour Encoding
using System.Globalization; // Pour CultureInfo (séparateur ,)
using System.IO; // Pour fichiers
using System.Threading; // Pour ApartmentState
using System.Data;
using System.Data.SqlClient;
using System.Collections.Specialized; // Pour les listes
using System.Windows.Forms;

namespace GalleDor
{
    internal partial class EbpOpenLine2
    {
        /// <summary>
        /// Builds a delivery note (DocumentType 6) for the customer order (DocumentType 8) numbered
        /// OriginDocumentNumber, for CustomerId, from the picked rows in oDs.Tables[0]. ReglementId
        /// and ReglementMontant, when both are non-null, are read as three parallel settlement
        /// slots. EBPVersion, VersionSix, VersionSixB, VersionSeven and VersionSevenB select
        /// numbering keys and add or omit optional columns. A non-"OK" return happens only from the
        /// checks done before the first counter is advanced or the first row inserted, so a
        /// rejected call writes nothing.
        /// </summary>
        public string InsBLCM_STR(System.Data.DataSet oDs, string CustomerId, string OriginDocumentNumber, string[] ReglementId, string[] ReglementMontant, bool EBPVersion, bool VersionSix, bool VersionSixB, bool VersionSeven, bool VersionSevenB)
        {
            // While false, every statement built by SqlIns or SqlUpd in the guarded branches is
            // executed; when true, the collections are shown with ShowNVC or Print instead and the
            // counters are not advanced.
            bool oTestBdd = false;
            // Gates the Log call before each early return; the returned message text is the same
            // whether or not it is logged.
            bool oPopup = false;

            // On vérifie que la commande d'origine n'est pas encore devidée
            object oDeliveryState = oScalar("SELECT DeliveryState FROM SaleDocument WHERE DocumentNumber='" + SqlEscape(OriginDocumentNumber) + "' AND DocumentType='8'");
            // A null DeliveryState means no order of type 8 carries that number; the method stops
            // here before reading anything else about it.
            if (oDeliveryState == null)
            {
                if (oPopup == true)
                {
                    Log("La commande d'origine '" + OriginDocumentNumber + "' n'existe pas,\r\nvous ne pouvez pas dévider ce bon de livraison.");
                }

                return "La commande d'origine '" + OriginDocumentNumber + "' n'existe pas,\r\nvous ne pouvez pas dévider ce bon de livraison.";
            }

            string oOldDeliveryState = oDeliveryState.ToString();
            // Only state "2" is rejected here, with the "already fully delivered" message; any
            // other state value falls through to the delivery.
            switch (oOldDeliveryState)
            {
                case "2":
                    if (oPopup == true)
                    {
                        Log("La commande d'origine '" + OriginDocumentNumber + "' est déjà livrée totalement,\r\nvous ne pouvez pas dévider ce bon de livraison.");
                    }

                    return "La commande d'origine '" + OriginDocumentNumber + "' est déjà livrée totalement,\r\nvous ne pouvez pas dévider ce bon de livraison.";
            }

            // On regarde si il faut inclure l'ECOTAX systématiquement 
            bool IncludeEcotax = false;

            // Read and interpreted here, before the note's header is inserted.
            object IncEcoTax = oScalar("SELECT OptionValue FROM EbpSysOptions WHERE OptionName = 'SaleDocumentOptions.IncludeEcoTaxToDueAmount'");
            // A missing option row gives null, and any value other than the exact string "True"
            // counts as false. The same object is interpreted again before the closing update.
            IncludeEcotax = IncEcoTax != null && IncEcoTax.ToString() == "True";

            // On récupère l'Id de la commande d'origine
            object oOriginIdV2 = oScalar("SELECT Id FROM SaleDocument WHERE DocumentNumber='" + SqlEscape(OriginDocumentNumber) + "' AND DocumentType='8'");
            // No null check is needed in practice, because the DeliveryState query above used the
            // same number and type filter and found a row.
            string oOriginId = oOriginIdV2.ToString();

            // Mise à jour Quantité déjà dévidée sur la cde d'origine
            DataSet oArtToOrigine = oDataSet("SELECT Id, ItemId, Quantity, DeliveredQuantity, RemainingQuantityToDeliver, DeliveryState, TrackingNumber FROM SaleDocumentLine WHERE DocumentId='" + oOriginId + "' AND DeliveryState<>'2' ORDER BY ItemId");

            // oArtToOrigine holds only the order lines not yet fully delivered, sorted by ItemId;
            // the distribution loop below walks them in that order, and their edited values are
            // written back to the database once per matching picked row. oDeliveryStateForGB
            // receives the order's new delivery state.
            string oDeliveryStateForGB = "";

            // In-memory table with one row per item of the open order lines: code is the ItemId,
            // qtecm the summed remaining quantity of the item's open lines, qtepda the total
            // picked for that item, qtereliquat what is still left to deliver after picking (never
            // below 0), and full "OK" when nothing is left or "PB" otherwise.
            DataSet oBddArtReliquat = new DataSet("Bdd");
            DataTable oDatTableArt = new DataTable("Lignes");
            oBddArtReliquat.Tables.Add(oDatTableArt);

            oBddArtReliquat.Tables["Lignes"].Columns.Add(new DataColumn("code"));
            oBddArtReliquat.Tables["Lignes"].Columns.Add(new DataColumn("qtecm"));
            oBddArtReliquat.Tables["Lignes"].Columns.Add(new DataColumn("qtepda"));
            oBddArtReliquat.Tables["Lignes"].Columns.Add(new DataColumn("qtereliquat"));
            oBddArtReliquat.Tables["Lignes"].Columns.Add(new DataColumn("full"));

            // Each open line adds its remaining quantity to its item's row. For example, item A on
            // two open lines with 4 and 3 remaining and 5 picked: the first line creates A with
            // qtecm 4, qtereliquat 0 and "OK"; the second raises qtecm to 7, giving qtereliquat 2
            // and "PB".
            foreach (DataRow oLigneOrigine in oArtToOrigine.Tables[0].Rows)
            {
                // Parsed with the current culture, as are the other double.Parse calls on the
                // database values in this loop.
                double oCmdOrignine = double.Parse(oLigneOrigine["RemainingQuantityToDeliver"].ToString());

                double oReliquatPda = 0.0;

                // Sums every picked row for the item whatever its lot. The sum is recomputed for
                // each open line of the item and gives the same total each time, so qtepda holds
                // the item's whole picked quantity rather than a per-line share.
                DataRow[] oLignesReliquatPdaBySameArt = oDs.Tables[0].Select("code='" + SqlEscape(oLigneOrigine["ItemId"].ToString()) + "'");
                foreach (DataRow oLigneReliquatPda in oLignesReliquatPdaBySameArt)
                {
                    oReliquatPda += double.Parse(oLigneReliquatPda["qte"].ToString());
                }

                string oBFull = "PB";
                double oReliquat = 0.0;

                DataRow[] oLignesBdd = oBddArtReliquat.Tables[0].Select("code='" + oLigneOrigine["ItemId"].ToString() + "'");
                // No row yet for the item means this is its first open line; otherwise the line's
                // remaining quantity is added to the existing row.
                if (oLignesBdd.Length == 0)
                {
                    // Nouvelle ligne
                    oReliquat = oCmdOrignine - oReliquatPda;
                    // If the remaining quantity is 5 and 7 were picked, oReliquat is clamped to 0 and
                    // the item is marked "OK". If 3 were picked, oReliquat is 2 and the item stays "PB".
                    if (oReliquat <= 0.0)
                    {
                        oReliquat = 0.0;
                        oBFull = "OK";
                    }

                    oBddArtReliquat.Tables["Lignes"].Rows.Add(new object[] { oLigneOrigine["ItemId"].ToString(), oCmdOrignine.ToString(), oReliquatPda.ToString(), oReliquat.ToString(), oBFull });
                }
                else
                {
                    // On cumule sur la ligne existante
                    oCmdOrignine = double.Parse(oLignesBdd[0]["qtecm"].ToString()) + double.Parse(oLigneOrigine["RemainingQuantityToDeliver"].ToString());

                    // The full flag is recomputed from the accumulated qtecm, so an item marked
                    // "OK" on its first line can turn back to "PB" when a later line of the same
                    // item adds more remaining quantity than was picked.
                    oReliquat = oCmdOrignine - oReliquatPda;
                    if (oReliquat <= 0.0)
                    {
                        oReliquat = 0.0;
                        oBFull = "OK";
                    }

                    oLignesBdd[0]["qtecm"] = oCmdOrignine.ToString();
                    oLignesBdd[0]["qtepda"] = oReliquatPda.ToString();
                    oLignesBdd[0]["qtereliquat"] = oReliquat.ToString();
                    oLignesBdd[0]["full"] = oBFull;
                }
            }

            // Order state for the final update: "2" when every item row is "OK", "1" when at least
            // one is still "PB". An order with no open lines gives zero rows, so the count 0
            // equals the length 0 and the state becomes "2".
            oDeliveryStateForGB = "0";
            {
                int oNbLivParColonne = 0;
                DataRow[] oLignesForGB = oBddArtReliquat.Tables[0].Select();
                foreach (DataRow oLigneOui in oLignesForGB)
                {
                    if (oLigneOui["full"].ToString() == "OK")
                    {
                        oNbLivParColonne++;
                    }
                }

                if (oNbLivParColonne == oLignesForGB.Length)
                {
                    oDeliveryStateForGB = "2";
                }
                else if (oLignesForGB.Length > 0)
                {
                    oDeliveryStateForGB = "1";
                }

                // Spends each item's picked quantity over its open lines in the order they were
                // loaded. With lines of 4 and 3 remaining and 5 picked: the first gets 4
                // delivered, state "2" and leaves 1 in qtepda; the second gets 1 delivered, keeps
                // 2 remaining and takes state "1". Only the in-memory rows change here.
                foreach (DataRow oLigElemnetOrigine in oArtToOrigine.Tables[0].Rows)
                {
                    DataRow[] oLigneBDDForOrigine = oBddArtReliquat.Tables[0].Select("code='" + oLigElemnetOrigine["ItemId"].ToString() + "'");

                    double oQteCmdWasDelivered = 0.0;

                    // The row always exists, because the loop above created one for every ItemId
                    // of these same lines. The comparison decides whether the remaining picked
                    // quantity covers this whole line.
                    if (double.Parse(oLigneBDDForOrigine[0]["qtepda"].ToString()) >= double.Parse(oLigElemnetOrigine["RemainingQuantityToDeliver"].ToString()))
                    {
                        // Logique
                        double qtepda = double.Parse(oLigneBDDForOrigine[0]["qtepda"].ToString()) - double.Parse(oLigElemnetOrigine["RemainingQuantityToDeliver"].ToString());
                        oLigneBDDForOrigine[0]["qtepda"] = qtepda.ToString();
                        // DeliveredQuantity grows by the full remaining quantity, which is then
                        // zeroed, so the line reads as fully delivered.
                        oQteCmdWasDelivered = double.Parse(oLigElemnetOrigine["DeliveredQuantity"].ToString()) + double.Parse(oLigElemnetOrigine["RemainingQuantityToDeliver"].ToString());
                        oLigElemnetOrigine["DeliveredQuantity"] = oQteCmdWasDelivered.ToString();
                        oLigElemnetOrigine["RemainingQuantityToDeliver"] = "0";
                        oLigElemnetOrigine["DeliveryState"] = "2";
                    }
                    else // ON NE LIVRE PAS
                    {
                        // Logique
                        double oQteReliqatOrigine = double.Parse(oLigElemnetOrigine["RemainingQuantityToDeliver"].ToString()) - double.Parse(oLigneBDDForOrigine[0]["qtepda"].ToString());
                        // Everything still in qtepda goes to this line, and qtepda is set to 0
                        // below, so any later line of the same item receives nothing from this
                        // pick.
                        oQteCmdWasDelivered = double.Parse(oLigElemnetOrigine["DeliveredQuantity"].ToString()) + double.Parse(oLigneBDDForOrigine[0]["qtepda"].ToString());
                        oLigElemnetOrigine["DeliveredQuantity"] = oQteCmdWasDelivered.ToString();
                        oLigElemnetOrigine["RemainingQuantityToDeliver"] = oQteReliqatOrigine.ToString();
                        // A line with nothing delivered now or earlier keeps its previous
                        // DeliveryState.
                        if (oQteCmdWasDelivered > 0)
                        {
                            oLigElemnetOrigine["DeliveryState"] = "1";
                        }

                        oLigneBDDForOrigine[0]["qtepda"] = "0";
                    }
                }
            }

            // Checks every picked row that carries a lot or serial number before anything is
            // written, so a number that is unknown or out of stock stops the whole note.
            foreach (DataRow oLigneRel in oDs.Tables[0].Rows)
            {
                if (oLigneRel["lot"].ToString().Trim() != "")
                {
                    object oTrackingNum = oScalar("SELECT TrackingMode FROM Item WHERE Id='" + SqlEscape(oLigneRel["code"].ToString().Trim()) + "'");
                    string oTracingMode = oTrackingNum.ToString();

                    // TrackingMode "1" is checked as a serial number and "2" as a lot number, with
                    // the same query and rules; items with any other mode are not checked even
                    // when a number is given.
                    if (oTracingMode == "1")
                    {
                        // On vérifie que le numéro de série existe bien en stock
                        object oQteEnStock = oScalar("SELECT RealStock FROM TrackingStockItem WHERE ItemId='" + SqlEscape(oLigneRel["code"].ToString().Trim()) + "' AND TrackingNumber='" + SqlEscape(oLigneRel["lot"].ToString().Trim()) + "'");
                        // No TrackingStockItem row for the item and number means the number does
                        // not exist; the lookup is not limited to the order's storehouse.
                        if (oQteEnStock != null)
                        {
                            double oQteStock = double.Parse(oQteEnStock.ToString());
                            // Only a stock of exactly zero is rejected; any other value, negative
                            // included, lets the row through.
                            if (oQteStock == 0)
                            {
                                if (oPopup == true)
                                {
                                    Log("Le numéro de série '" + oLigneRel["lot"].ToString().Trim() + "' de l'article '" + oLigneRel["code"].ToString().Trim() + "' n'est pas en stock,\r\nvous ne pouvez pas dévider ce bon de livraison.");
                                }

                                return "Le numéro de série '" + oLigneRel["lot"].ToString().Trim() + "' de l'article '" + oLigneRel["code"].ToString().Trim() + "' n'est pas en stock,\r\nvous ne pouvez pas dévider ce bon de livraison.";
                            }
                        }
                        else
                        {
                            if (oPopup == true)
                            {
                                Log("Le numéro de série '" + oLigneRel["lot"].ToString().Trim() + "' de l'article '" + oLigneRel["code"].ToString().Trim() + "' n'existe pas,\r\nvous ne pouvez pas dévider ce bon de livraison.");
                            }

                            return "Le numéro de série '" + oLigneRel["lot"].ToString().Trim() + "' de l'article '" + oLigneRel["code"].ToString().Trim() + "' n'existe pas,\r\nvous ne pouvez pas dévider ce bon de livraison.";
                        }
                    }
                    else if (oTracingMode == "2")
                    {
                        // On vérifie que le numéro de lot existe bien en stock
                        object oQteEnStock = oScalar("SELECT RealStock FROM TrackingStockItem WHERE ItemId='" + SqlEscape(oLigneRel["code"].ToString().Trim()) + "' AND TrackingNumber='" + SqlEscape(oLigneRel["lot"].ToString().Trim()) + "'");
                        // Same two outcomes as the serial branch: no row gives the "does not
                        // exist" message, zero stock the "not in stock" message.
                        if (oQteEnStock != null)
                        {
                            double oQteStock = double.Parse(oQteEnStock.ToString());
                            if (oQteStock == 0)
                            {
                                if (oPopup == true)
                                {
                                    Log("Le numéro de lot '" + oLigneRel["lot"].ToString().Trim() + "' de l'article '" + oLigneRel["code"].ToString().Trim() + "' n'est pas en stock,\r\nvous ne pouvez pas dévider ce bon de livraison.");
                                }

                                return "Le numéro de lot '" + oLigneRel["lot"].ToString().Trim() + "' de l'article '" + oLigneRel["code"].ToString().Trim() + "' n'est pas en stock,\r\nvous ne pouvez pas dévider ce bon de livraison.";
                            }
                        }
                        else
                        {
                            if (oPopup == true)
                            {
                                Log("Le numéro de lot '" + oLigneRel["lot"].ToString().Trim() + "' de l'article '" + oLigneRel["code"].ToString().Trim() + "' n'existe pas,\r\nvous ne pouvez pas dévider ce bon de livraison.");
                            }

                            return "Le numéro de lot '" + oLigneRel["lot"].ToString().Trim() + "' de l'article '" + oLigneRel["code"].ToString().Trim() + "' n'existe pas,\r\nvous ne pouvez pas dévider ce bon de livraison.";
                        }
                    }
                }
            }

            string oBLNumber = "";
            string oIdBL = "";

            // These starting values are all replaced below: the prefix by the numbering option,
            // the two counters by AutoIncrement and the storehouse by the order's own storehouse.
            string oPrefixeBLNumber2 = "BL";
            string oNumberIdBL2 = "'5'";

            string oIdOrigin = "'118'";
            string oStock = "'3b7fa0c3-1f64-449f-9277-cb8d8ccb9663'";
            string oNBPrint = "";

            // The note, its lines and the stock updates all use the order's storehouse, so picked
            // goods are taken out of the same storehouse the order was placed on.
            object oGetOriginStock = oScalar("SELECT StorehouseId FROM SaleDocument WHERE Id='" + oOriginId + "'");
            oStock = oGetOriginStock.ToString();

            // VersionSeven reads the serial-numbering option and counter keys ending in ¤0; other
            // versions use the older keys. The prefix falls back to "BL" as passed to GetPrefixe.
            if (VersionSeven)
            {
                oPrefixeBLNumber2 = GetPrefixe("NumberingOptions.TradeDocumentsSerial.DeliveryOrderNumberingPrefix0", "BL");
            }
            else
            {
                oPrefixeBLNumber2 = GetPrefixe("NumberingOptions.TradeDocuments.DeliveryOrderNumberingPrefix", "BL");
            }

            int oLongueurChampsBL = 0;
            if (VersionSeven)
            {
                // Width to which the note number's suffix is zero-padded, with 8 passed as the
                // default. The same width is passed when the counters are advanced.
                oLongueurChampsBL = GetSuffixePadLength("DeliveryOrder¤NextId¤0", 8);
            }
            else
            {
                oLongueurChampsBL = GetSuffixePadLength("DeliveryOrder¤NextId", 8);
            }

            // The current counter value is read before it is advanced, so the note takes the value
            // that was current and the next note gets the following one. The DocumentCounter value
            // becomes GlobalDocumentOrder on the header and DocumentOrder on each stock movement.
            oIdOrigin = AutoIncrement("DocumentCounter");
            if (oTestBdd == false)
            {
                NextAutoIncrement("DocumentCounter", oLongueurChampsBL);
            }

            // The delivery-order counter follows the same read-then-advance order and gives the
            // number's suffix: with prefix "BL", counter value "42" and width 8, the note number
            // becomes "BL00000042".
            if (VersionSeven)
            {
                oNumberIdBL2 = AutoIncrement("DeliveryOrder¤NextId¤0");
            }
            else
            {
                oNumberIdBL2 = AutoIncrement("DeliveryOrder¤NextId");
            }
            // SAV INCREMENT ===================================================================
            if (VersionSeven)
            {
                NextAutoIncrement("DeliveryOrder¤NextId¤0", oLongueurChampsBL);
            }
            else
            {
                NextAutoIncrement("DeliveryOrder¤NextId", oLongueurChampsBL);
            }
            // SAV INCREMENT ===================================================================
            oBLNumber = oPrefixeBLNumber2 + oNumberIdBL2.PadLeft(oLongueurChampsBL, '0');

            // On créé le BL
            NameValueCollection oBddIns = new NameValueCollection(CommonFields);
            // The header starts from a copy of CommonFields. The Id is the literal NEWID(), not a
            // value built here, so the new row's Id has to be read back by number and type after
            // the insert.
            oBddIns.Add("Id", "NEWID()");
            oBddIns.Add("DocumentNumber", oBLNumber);
            oBddIns.Add("NumberPrefix", oPrefixeBLNumber2);
            oBddIns.Add("NumberSuffix", oNumberIdBL2); 
            // The document date is today at midnight, in day/month/year form; the same form is
            // used for the delivery date and the stock movement dates.
            oBddIns.Add("DocumentDate", System.DateTime.Now.ToString("dd/MM/yyyy 00:00:00"));
            oBddIns.Add("GlobalDocumentOrder", oIdOrigin)  ;

            oBddIns.Add("StorehouseId", oStock);
            oBddIns.Add("sysEditCounter", "1");
            oBddIns.Add("DispatchedByStorehouse", "False");

            // EBPVersion adds a preparation state and VersionSix a return state; these columns are
            // left out for the other versions.
            if (EBPVersion)
            {
                oBddIns.Add("DeliveryOrderPreparationState", "10");
            }

            if (VersionSix)
            {
                oBddIns.Add("ReturnState", "0");
            }

            // il nous faut des infos du client pour les remmetre dans le bon de livraison
            string oTerritorialityId = "";
            string oVatId = "";
            string oInvoicingContactId = "";
            string oInvoicingAddressId = "";
            string oDeliveryAddressId = "";
            string oDeliveryContactId = "";
            string oShippingId = "";

            // The customer's territoriality gives the VAT rate the note uses by default, and its
            // shipping id decides whether shipping fields are copied from the Shipping table.
            object oGetTerritorialityId = oScalar("SELECT TerritorialityId FROM Customer WHERE Id='" + SqlEscape(CustomerId) + "'");
            oTerritorialityId = oGetTerritorialityId.ToString();

            object oGetShippingId = oScalar("SELECT ShippingId FROM Customer WHERE Id='" + SqlEscape(CustomerId) + "'");
            oShippingId = oGetShippingId.ToString();

            object oGetVatId = oScalar("SELECT Id FROM Vat WHERE TerritorialityId='" + oTerritorialityId + "' AND TerritorialityDefaultRate='True'");
            oVatId = oGetVatId.ToString();

            // Each of the four customer lookups leaves its id empty when no main invoicing or
            // delivery address or contact exists; the matching header field and its detail copy
            // are then left out.
            object oGetInvoicingAddressId = oScalar("SELECT Id FROM Address WHERE AssociatedCustomerId='" + SqlEscape(CustomerId) + "' AND IsMainInvoicing='True'");
            if (oGetInvoicingAddressId != null)
            { 
                if (oGetInvoicingAddressId.ToString() != "")
                {
                    oInvoicingAddressId = oGetInvoicingAddressId.ToString();
                }
            }

            object oGetInvoicingContactId = oScalar("SELECT Id FROM Contact WHERE AssociatedCustomerId='" + SqlEscape(CustomerId) + "' AND IsMainInvoicing='True'");
            if (oGetInvoicingContactId != null)
            {
                if (oGetInvoicingContactId.ToString() != "")
                {
                    oInvoicingContactId = oGetInvoicingContactId.ToString();
                }
            }

            object oGetDeliveryAddressId = oScalar("SELECT Id FROM Address WHERE AssociatedCustomerId='" + SqlEscape(CustomerId) + "' AND IsMainDelivery='True'");
            if (oGetDeliveryAddressId != null)
            {
                if (oGetDeliveryAddressId.ToString() != "")
                {
                    oDeliveryAddressId = oGetDeliveryAddressId.ToString();
                }
            }

            object oGetDeliveryContactId = oScalar("SELECT Id FROM Contact WHERE AssociatedCustomerId='" + SqlEscape(CustomerId) + "' AND IsMainDelivery='True'");
            if (oGetDeliveryContactId != null)
            {
                if (oGetDeliveryContactId.ToString() != "")
                {
                    oDeliveryContactId = oGetDeliveryContactId.ToString();
                }
            }

            // Only non-empty ids are added, so the insert falls back to the table's own value for
            // a missing address or contact.
            oBddIns.Add("TerritorialityId", oTerritorialityId);
            oBddIns.Add("VatId", oVatId);
            if (oGetInvoicingAddressId != null)
            {
                if (oGetInvoicingAddressId.ToString() != "")
                {
                    oBddIns.Add("InvoicingAddressId", oInvoicingAddressId);
                }
            }

            if (oGetInvoicingContactId != null)
            {
                if (oGetInvoicingContactId.ToString() != "")
               {
                    oBddIns.Add("InvoicingContactId", oInvoicingContactId);
                }
            }

            if (oGetDeliveryAddressId != null)
            {
                if (oGetDeliveryAddressId.ToString() != "")
                {
                    oBddIns.Add("DeliveryAddressId", oDeliveryAddressId);
                }
            }

            if (oGetDeliveryContactId != null)
            {
                if (oGetDeliveryContactId.ToString() != "")
                {
                    oBddIns.Add("DeliveryContactId", oDeliveryContactId);
                }
            }

            // On remet les infos des adresses

            string[] oAddressCustomerFields1 = { "AddressFields_Address1", "AddressFields_Address2", "AddressFields_Address3", "AddressFields_Address4", "AddressFields_ZipCode", "AddressFields_City", "AddressFields_State", "AddressFields_CountryIsoCode", "AddressFields_Description", "AddressFields_Civility", "AddressFields_ThirdName", "AddressFields_Npai", "AddressFields_WebSite", "AddressFields_Longitude", "AddressFields_Latitude" };
            // The two arrays are laid out in parallel: the nth column of the invoicing Address row
            // feeds the nth InvoicingAddress_ field of the header. Changing one list means
            // changing the other in step.
            string[] oAddressCustomerFields2 = { "InvoicingAddress_Address1", "InvoicingAddress_Address2", "InvoicingAddress_Address3", "InvoicingAddress_Address4", "InvoicingAddress_ZipCode", "InvoicingAddress_City", "InvoicingAddress_State", "InvoicingAddress_CountryIsoCode", "InvoicingAddress_Description", "InvoicingAddress_Civility", "InvoicingAddress_ThirdName", "InvoicingAddress_Npai", "InvoicingAddress_WebSite", "InvoicingAddress_Longitude", "InvoicingAddress_Latitude" };
            if (oGetInvoicingAddressId != null)
            {
                if (oGetInvoicingAddressId.ToString() != "")
                {
                    DsToFields("Address", oInvoicingAddressId, oAddressCustomerFields1, oAddressCustomerFields2, ref oBddIns);
                }
            }

            string[] oContactCustomerFields1 = { "ContactFields_Civility", "ContactFields_Name", "ContactFields_FirstName", "ContactFields_Phone", "ContactFields_CellPhone", "ContactFields_Fax", "ContactFields_Email", "ContactFields_Function", "ContactFields_Department", "ContactFields_ExternalId_GoogleId", "ContactFields_ExternalId_OutlookId" };
            string[] oContactCustomerFields2 = { "InvoicingContact_Civility", "InvoicingContact_Name", "InvoicingContact_FirstName", "InvoicingContact_Phone", "InvoicingContact_CellPhone", "InvoicingContact_Fax", "InvoicingContact_Email", "InvoicingContact_Function", "InvoicingContact_Department", "InvoicingContact_ExternalId_GoogleId", "InvoicingContact_ExternalId_OutlookId" };
            string[] oContactCustomerFields1_bis = { "ContactFields_Civility", "ContactFields_Name", "ContactFields_FirstName", "ContactFields_Phone", "ContactFields_CellPhone", "ContactFields_Fax", "ContactFields_Email", "ContactFields_Function", "ContactFields_Department", "ContactFields_NaturalPerson", "ContactFields_OptIn", "ContactFields_ExternalId_GoogleId", "ContactFields_ExternalId_OutlookId" };
            string[] oContactCustomerFields2_bis = { "InvoicingContact_Civility", "InvoicingContact_Name", "InvoicingContact_FirstName", "InvoicingContact_Phone", "InvoicingContact_CellPhone", "InvoicingContact_Fax", "InvoicingContact_Email", "InvoicingContact_Function", "InvoicingContact_Department", "InvoicingContact_NaturalPerson", "InvoicingContact_OptIn", "InvoicingContact_ExternalId_GoogleId", "InvoicingContact_ExternalId_OutlookId" };

            if (oGetInvoicingContactId != null)
            {
                if (oGetInvoicingContactId.ToString() != "")
                {
                    // With EBPVersion the contact copy leaves out NaturalPerson and OptIn;
                    // otherwise the _bis lists copy those two columns as well.
                    if (EBPVersion)
                    {
                        DsToFields("Contact", oInvoicingContactId, oContactCustomerFields1, oContactCustomerFields2, ref oBddIns);
                    }
                    else
                    {
                        DsToFields("Contact", oInvoicingContactId, oContactCustomerFields1_bis, oContactCustomerFields2_bis, ref oBddIns);
                    }
                }
            }

            // On remet les infos des adresses

            string[] oAddressCustomerFields1_a = { "AddressFields_Address1", "AddressFields_Address2", "AddressFields_Address3", "AddressFields_Address4", "AddressFields_ZipCode", "AddressFields_City", "AddressFields_State", "AddressFields_CountryIsoCode", "AddressFields_Description", "AddressFields_Civility", "AddressFields_ThirdName", "AddressFields_Npai", "AddressFields_WebSite", "AddressFields_Longitude", "AddressFields_Latitude" };
            // Same parallel layout as the invoicing address, feeding the DeliveryAddress_ fields
            // from the main delivery address.
            string[] oAddressCustomerFields2_a = { "DeliveryAddress_Address1", "DeliveryAddress_Address2", "DeliveryAddress_Address3", "DeliveryAddress_Address4", "DeliveryAddress_ZipCode", "DeliveryAddress_City", "DeliveryAddress_State", "DeliveryAddress_CountryIsoCode", "DeliveryAddress_Description", "DeliveryAddress_Civility", "DeliveryAddress_ThirdName", "DeliveryAddress_Npai", "DeliveryAddress_WebSite", "DeliveryAddress_Longitude", "DeliveryAddress_Latitude" };
            if (oGetDeliveryAddressId != null)
            {
                if (oGetDeliveryAddressId.ToString() != "")
                {
                    DsToFields("Address", oDeliveryAddressId, oAddressCustomerFields1_a, oAddressCustomerFields2_a, ref oBddIns);
                }
            }

            string[] oContactCustomerFields1_a = { "ContactFields_Civility", "ContactFields_Name", "ContactFields_FirstName", "ContactFields_Phone", "ContactFields_CellPhone", "ContactFields_Fax", "ContactFields_Email", "ContactFields_Function", "ContactFields_Department", "ContactFields_ExternalId_GoogleId", "ContactFields_ExternalId_OutlookId" };
            string[] oContactCustomerFields2_a = { "DeliveryContact_Civility", "DeliveryContact_Name", "DeliveryContact_FirstName", "DeliveryContact_Phone", "DeliveryContact_CellPhone", "DeliveryContact_Fax", "DeliveryContact_Email", "DeliveryContact_Function", "DeliveryContact_Department", "DeliveryContact_ExternalId_GoogleId", "DeliveryContact_ExternalId_OutlookId" };
            string[] oContactCustomerFields1_bis_a = { "ContactFields_Civility", "ContactFields_Name", "ContactFields_FirstName", "ContactFields_Phone", "ContactFields_CellPhone", "ContactFields_Fax", "ContactFields_Email", "ContactFields_Function", "ContactFields_Department", "ContactFields_NaturalPerson", "ContactFields_OptIn", "ContactFields_ExternalId_GoogleId", "ContactFields_ExternalId_OutlookId" };
            string[] oContactCustomerFields2_bis_a = { "DeliveryContact_Civility", "DeliveryContact_Name", "DeliveryContact_FirstName", "DeliveryContact_Phone", "DeliveryContact_CellPhone", "DeliveryContact_Fax", "DeliveryContact_Email", "DeliveryContact_Function", "DeliveryContact_Department", "DeliveryContact_NaturalPerson", "DeliveryContact_OptIn", "DeliveryContact_ExternalId_GoogleId", "DeliveryContact_ExternalId_OutlookId" };

            if (oGetDeliveryContactId != null)
            {
                if (oGetDeliveryContactId.ToString() != "")
                {
                    // The delivery contact follows the same EBPVersion rule as the invoicing
                    // contact for NaturalPerson and OptIn.
                    if (EBPVersion)
                    { 
                        DsToFields("Contact", oDeliveryContactId, oContactCustomerFields1_a, oContactCustomerFields2_a, ref oBddIns);
                    }
                    else
                    { 
                        DsToFields("Contact", oDeliveryContactId, oContactCustomerFields1_bis_a, oContactCustomerFields2_bis_a, ref oBddIns);
                    }
                }
            }

            // Addresses and contacts were copied separately above, so the header states that the
            // invoicing ones are not reused for delivery.
            oBddIns.Add("UseInvoicingAddressAsDeliveryAddress", "False");
            oBddIns.Add("UseInvoicingContactAsDeliveryContact", "False");

            oBddIns.Add("DeliveryDate", System.DateTime.Now.ToString("dd/MM/yyyy 00:00:00"));
            oBddIns.Add("DeliveryState", "0");
            oBddIns.Add("CommitmentsBalanceDue", "0");
            oBddIns.Add("AmountVatExcluded", "0");
            oBddIns.Add("CostPrice", "0");
            oBddIns.Add("DiscountAmount", "0");
            oBddIns.Add("AmountVatExcludedWithDiscount", "0");

            // With a shipping id, the shipping amount and its VAT come from the Shipping row;
            // without one, shipping is zero and its VAT id is the customer's default VAT.
            // ShippingAmountVatExcluded is read again for the closing totals.
            if (oShippingId != "")
            {
                oBddIns.Add("ShippingId", oShippingId);
                string[] oShippingFields1 = { "CalculationValue", "VatId" };
                string[] oShippingFields2 = { "ShippingAmountVatExcluded", "ShippingVatId" };
                DsToFields("Shipping", oShippingId, oShippingFields1, oShippingFields2, ref oBddIns);
            }
            else
            { 
                oBddIns.Add("ShippingAmountVatExcluded", "0");
                oBddIns.Add("ShippingVatId", oVatId);
            }
            
            // These amounts are written with the header and then replaced by the closing update
            // built from the line sums; the deposit amounts are not touched by that update.
            oBddIns.Add("AmountVatExcludedWithDiscountAndShipping", "3,50000000");
            oBddIns.Add("AmountVatExcludedWithDiscountAndShippingWithoutEcotax", "3,50000000");
            oBddIns.Add("VatAmountWithoutEcotax", "0,69000000");
            oBddIns.Add("VatAmount", "0,69000000");
            oBddIns.Add("AmountVatIncluded", "4,19000000");
            oBddIns.Add("PreviousDepositAmount", "0");
            oBddIns.Add("DepositAmount", "0");
            oBddIns.Add("DepositCurrencyAmount", "0");
            oBddIns.Add("PreviousDepositCurrencyAmount", "0");
            oBddIns.Add("TotalDueAmount", "4,19000000");

            // The header records the option read at the start.
            if (IncludeEcotax)
            {
                oBddIns.Add("IsEcotaxAmountIncludedToDueAmount", "True");
            }
            else
            {
                oBddIns.Add("IsEcotaxAmountIncludedToDueAmount", "False");
            }

            oBddIns.Add("EcotaxAmountVatExcluded", "0");
            oBddIns.Add("EcotaxVatAmount", "0");
            oBddIns.Add("EcotaxAmountVatIncluded", "0");

            // Fills the first VAT detail slot with the default VAT's id and rate.
            // DetailVatAmount0_DetailVatRate is read back later to take VAT out of each line's
            // ecotax.
            string[] oVatFields1 = { "Id", "Rate" };
            string[] oVatFields2 = { "DetailVatAmount0_DetailVatId", "DetailVatAmount0_DetailVatRate" };
            DsToFields("Vat", oVatId, oVatFields1, oVatFields2, ref oBddIns);
            
            // All DetailVatAmount0 amounts set here that are not zero are replaced by the closing
            // update, as is AmountWithFinancialDiscount below; the zero fields keep their value.
            oBddIns.Add("DetailVatAmount0_DetailAmountVatExcluded", "3,50000000");
            oBddIns.Add("DetailVatAmount0_DetailVatAmount", "0,69000000");
            oBddIns.Add("DetailVatAmount0_DetailAmountVatIncluded", "4,19000000");
            oBddIns.Add("DetailVatAmount0_DetailDepositVatAmount", "0");
            oBddIns.Add("DetailVatAmount0_DetailVatAmountWithoutDepositAmount", "0,69000000");
            oBddIns.Add("DetailVatAmount0_EcotaxAmountVatExcluded", "0");
            oBddIns.Add("DetailVatAmount0_EcotaxAmountVatIncluded", "0");
            oBddIns.Add("DetailVatAmount0_EcotaxVatAmount", "0");
            oBddIns.Add("DetailVatAmount0_VatAmountOnDebit", "0,69000000");
            oBddIns.Add("DetailVatAmount0_VatAmountOnCollection", "0");
            oBddIns.Add("DetailVatAmount0_VatAmountOnCollectionWithoutDeposit", "0");
            oBddIns.Add("DetailVatAmount0_VatAmountOnDebitWithoutDeposit", "0,69000000");
            oBddIns.Add("DetailVatAmount0_TaxAmount", "0");
            oBddIns.Add("DetailVatAmount0_TaxVatAmount", "0");
            oBddIns.Add("VatMode", "1");
            oBddIns.Add("TotalVolume", "0");
            oBddIns.Add("TotalWeight", "0");
            oBddIns.Add("NumberOfPackage", "0");
            oBddIns.Add("IsCustomNumberOfPackage", "False");
            oBddIns.Add("OtherTaxAmount", "0");
            oBddIns.Add("FinancialDiscountType", "1");
            oBddIns.Add("FinancialDiscountRate", "0");
            oBddIns.Add("FinancialDiscountAmount", "0");
            oBddIns.Add("AmountWithFinancialDiscount", "3,50000000");

            // The note's print report is the first default report of the category
            // BLReportCategoryId.
            object oReportId = oScalar("SELECT TOP 1 ReportId FROM EbpSysDefaultReport WHERE ReportCategoryId='" + BLReportCategoryId + "'");
            string oReportidvfinal = oReportId.ToString();

            oBddIns.Add("ReportId", oReportidvfinal);
            oBddIns.Add("NumberOfCopies", "1");
            oBddIns.Add("ShippingAmountInclusionType", "1");
            // Type "6" marks the row as a delivery note, and the Id is read back with this type
            // together with the number.
            oBddIns.Add("DocumentType", "6");

            string[] oBcFields1 = null;
            string[] oBcFields2 = null;

            // VersionSeven also copies the customer's InvoicingChargesVatId; otherwise the two
            // customer lists are the same.
            if (VersionSeven)
            {
                string[] oBcFields1_bis = { "Id", "Name", "Civility", "IntracommunityVATNumber", "DiscountRate", "SecondDiscountRate", "InvoicingChargesVatId" };
                oBcFields1 = oBcFields1_bis;
            
                string[] oBcFields2_bis = { "CustomerId", "CustomerName", "CustomerCivility", "CustomerIntracommunityVatNumber", "DiscountRate", "SecondDiscountRate", "InvoicingChargesVatId" };
                oBcFields2 = oBcFields2_bis;
            }
            else
            {
                string[] oBcFields1_bis = { "Id", "Name", "Civility", "IntracommunityVATNumber", "DiscountRate", "SecondDiscountRate" };
                oBcFields1 = oBcFields1_bis;
            
                string[] oBcFields2_bis = { "CustomerId", "CustomerName", "CustomerCivility", "CustomerIntracommunityVatNumber", "DiscountRate", "SecondDiscountRate" };
                oBcFields2 = oBcFields2_bis;
            }

            DsToFields("Customer", CustomerId, oBcFields1, oBcFields2, ref oBddIns);

            oBddIns.Add("InterestAmountVatExcluded", "0");
            oBddIns.Add("InterestRate", "0");

            // Remise globale à partir des deux remises du client
            double oRemiseGlobale = double.Parse(oBddIns["DiscountRate"]) + double.Parse(oBddIns["SecondDiscountRate"]) * (100 - double.Parse(oBddIns["DiscountRate"])) / 100;
            // The two customer discounts are folded into one: the second applies to what remains
            // after the first. With 10 and 5, the result is 10 + 5 × 90 / 100 = 14.5. Both keys
            // must have been filled by the customer copy, since a missing key gives null and
            // double.Parse then throws. SecondDiscountRate is then removed so it is not inserted.
            oBddIns["DiscountRate"] = oRemiseGlobale.ToString();
            oBddIns.Remove("SecondDiscountRate");

            oBddIns.Add("OriginDocumentType", "8");

            // VersionSevenB adds an empty SerialId to the header.
            if (VersionSevenB)
            {
                oBddIns.Add("SerialId", "");
            }

            // The header is inserted through oNonQueryMsg, while the lines, movements and updates
            // further on use oNonQuery.
            oNBPrint = SqlIns("SaleDocument", oBddIns);
            if (oTestBdd == false)
            {
                oNonQueryMsg(oNBPrint);
            }

            // Reads back the Id generated by NEWID(); oIdBL links every line, stock movement,
            // settlement and the final updates to this note.
            object oGetId = oScalar("SELECT Id FROM SaleDocument WHERE DocumentNumber='" + oBLNumber + "' AND DocumentType='6'");

            if (oTestBdd == false)
            {
                oIdBL = oGetId.ToString();
            }

            // Totaux du document
            double oDocTotalHT = 0.0;
            // Document accumulators filled line by line. Several of them receive the same per-line
            // value, and most are reassigned from the main sums after the loop, so their final
            // values come from that closing block.
            double oDocTotalCostPrice = 0.0;
            double oDocMontantEscompte = 0.0;
            double oDocAVF = 0.0;
            double oDocAVFEscompte = 0.0;
            double oDocVentilationMontantTVA = 0.0;
            double oDocTVA = 0.0;
            double oDocAVI = 0.0;
            double oDocTotalDueAmount = 0.0;
            double oDocAVFFinalFec = 0.0;
            double oDocTVAFec = 0.0;
            double oDocAVIFec = 0.0;
            double oDocVentilationMontantTVAAvecAcompteMaisSansEcoTax = 0.0;
            double oDocAVA = 0.0;
            double oAVA2 = 0.0;

            // ECO TAXE
            double oDocEcoTaxeAVI = 0.0;
            // Ecotax sums kept apart from the product totals; the closing update adds them to the
            // VAT, included and due amounts only when the ecotax option is on.
            double oDocEcoTaxeAVF = 0.0;
            double oDocEcoTaxeTVA = 0.0;

            // Line order starts at 100 and grows by 100 for each inserted line: the comment line
            // takes 100, and the leading annex lines, the picked lines and the remaining annex
            // lines follow in that order.
            int oOrder = 100;

            object oDateCdeOrigine = oScalar("SELECT sysCreatedDate FROM SaleDocument WHERE id='" + oOriginId + "'");
            // The order's creation date is parsed with the current culture and shown as
            // day/month/year in the comment line.
            DateTime oDateCdeOrigineTime = DateTime.Parse(oDateCdeOrigine.ToString());
            string oDateCdeOrigineString = oDateCdeOrigineTime.ToString("dd/MM/yyyy");

            NameValueCollection oBddInsDet = new NameValueCollection(CommonFields);
            oBddInsDet.Add("Id", "NEWID()");
            oBddInsDet.Add("DocumentId", oIdBL);
            // LineType 9 is the comment line placed first on the note, naming the source order and
            // its date.
            oBddInsDet.Add("LineType", "9");
            oBddInsDet.Add("LineOrder", oOrder.ToString());
            oBddInsDet.Add("VatMode", "NULL");

            // The description is RTF: \'e9 and \'b0 are code page 1252 escapes for the accented
            // and degree characters, and DescriptionClear carries the same sentence as plain text.
            string oDesCom = "{\\rtf1\\ansi\\ansicpg1252\\deff0\\deflang1036{\\fonttbl{\\f0\\fnil\\fcharset0 Microsoft Sans Serif;}}\r\n";
            oDesCom += "\\viewkind4\\uc1\\pard\\f0\\fs17 G\\'e9n\\'e9r\\'e9 par VELRENIA : Commande N\\'b0 ";
            oDesCom += OriginDocumentNumber;
            oDesCom += " du ";
            oDesCom += oDateCdeOrigineString;
            oDesCom += ".\\par\r\n\\par\r\n}";

            oBddInsDet.Add("Description", oDesCom);
            oBddInsDet.Add("DescriptionClear", "Généré par VELRENIA : Commande N° " + OriginDocumentNumber + " du " + oDateCdeOrigineString);

            oOrder += 100;

            oNBPrint = SqlIns("SaleDocumentLine", oBddInsDet);
            if (oTestBdd == false)
            {
                oNonQuery(oNBPrint);
            }
            else
            {
                ShowNVC(oBddInsDet);
            }

            // Récupère les infos du document d'origine
            DataSet oBLIns = oDataSet("SELECT * FROM SaleDocumentLine WHERE DocumentId='" + oOriginId + "' ORDER BY LineOrder");
            // Columns not copied from the order's annex lines: system and link columns, and the
            // four that are set explicitly on the new line. Leaving them out also keeps
            // NameValueCollection.Add from appending a second, comma-joined value to a key already
            // set.
            NameValueCollection oLstChampEquivalence = new NameValueCollection();
            oLstChampEquivalence.Add("sysCreatedDate", "NO");
            oLstChampEquivalence.Add("sysCreatedUser", "NO");
            oLstChampEquivalence.Add("sysModifiedDate", "NO");
            oLstChampEquivalence.Add("sysModifiedUser", "NO");
            oLstChampEquivalence.Add("Id", "NO");
            oLstChampEquivalence.Add("DocumentId", "NO");
            oLstChampEquivalence.Add("LineType", "NO");
            oLstChampEquivalence.Add("LineOrder", "NO");
            oLstChampEquivalence.Add("VatMode", "NO");

            // Ids of order lines already copied to the note, marked "Done", so the final annex
            // pass does not copy them a second time.
            NameValueCollection oLstIdentifiantParcouru = new NameValueCollection();

            // On copie les lignes annexes en tête de la commande d'origine
            foreach (DataRow oLigneBLIns in oBLIns.Tables[0].Rows)
            {
                // On s'arrête à la première ligne qui n'est pas une ligne annexe à insérer
                if ((oLigneBLIns["LineType"].ToString() != "4") || ((oLstIdentifiantParcouru[oLigneBLIns["Id"].ToString()] != null) && (oLstIdentifiantParcouru[oLigneBLIns["Id"].ToString()] != "")))
                {
                    // Copying stops at the first order line that is not LineType 4, so only the
                    // annex lines placed before the first other line go to the top of the note.
                    break;
                }

                // Création de la ligne annexe
                NameValueCollection oLigneSpecialDocOrigine = new NameValueCollection(CommonFields);

                oLigneSpecialDocOrigine.Add("Id", "NEWID()");
                oLigneSpecialDocOrigine.Add("DocumentId", oIdBL);
                oLigneSpecialDocOrigine.Add("LineType", oLigneBLIns["LineType"].ToString());
                oLigneSpecialDocOrigine.Add("LineOrder", oOrder.ToString());
                oLigneSpecialDocOrigine.Add("VatMode", "NULL");

                // Cette ligne est déjà parcourue
                oLstIdentifiantParcouru[oLigneBLIns["Id"].ToString()] = "Done";

                // Every other column is copied with its trimmed value; blank or null values are
                // skipped so the insert does not carry them.
                for (int i = 0; i < oBLIns.Tables[0].Columns.Count; i++)
                {
                    // Si le champ est éditable
                    if ((oLstChampEquivalence[oBLIns.Tables[0].Columns[i].ColumnName] == null) || (oLstChampEquivalence[oBLIns.Tables[0].Columns[i].ColumnName] == ""))
                    {
                        if (oLigneBLIns[i].ToString().Trim() != "")
                        {
                            oLigneSpecialDocOrigine.Add(oBLIns.Tables[0].Columns[i].ColumnName, oLigneBLIns[i].ToString().Trim());
                        }
                    }
                }

                // Advanced after building the line and before its insert, so the next line gets
                // the next slot.
                oOrder += 100;

                oNBPrint = SqlIns("SaleDocumentLine", oLigneSpecialDocOrigine);
                if (oTestBdd == false)
                {
                    oNonQuery(oNBPrint);
                }
                else
                {
                    ShowNVC(oLigneSpecialDocOrigine);
                }
            }

            // On copie les articles venant du PDA dans le bon de livraison
            foreach (DataRow oLigneReliquat in oDs.Tables[0].Rows)
            {
                // Quantities are kept in comma-decimal form; this string is what the line,
                // movement and association inserts receive and what double.Parse reads for the
                // stock cost.
                string oReliquatPdaQte = oLigneReliquat["qte"].ToString().Replace('.', ',');
                string oReliquatPdaLot = "";

                if (oLigneReliquat["lot"].ToString().Trim() != "")
                {
                    oReliquatPdaLot = oLigneReliquat["lot"].ToString().Trim();
                }

                // One note line of LineType 2 per picked row, so two rows for the same item, for
                // example with different lots, give two lines.
                NameValueCollection oBddInsLigne = new NameValueCollection(CommonFields);
                oBddInsLigne.Add("Id", "NEWID()");
                oBddInsLigne.Add("DocumentId", oIdBL);
                oBddInsLigne.Add("LineType", "2");
                oBddInsLigne.Add("LineOrder", oOrder.ToString());

                // The two lists are laid out in parallel: the item's DesCom feeds Description, and
                // one item column may feed several targets, such as SalePriceVatExcluded feeding
                // the net price and net amount fields.
                string[] oItemFields1 = { 
                                        "DesCom", "DesComClear", "Id", "UnitId", "ManageStock", "PurchasePrice", "ChargeRate", "ChargeAmount", 
                                        "CostPrice", "SalePriceVatExcluded", "SalePriceVatIncluded", "SalePriceVatExcluded", "SalePriceVatIncluded", "SalePriceVatExcluded", "SalePriceVatExcluded", "SalePriceVatIncluded", "SalePriceVatIncluded",
                                        "EcotaxId", "VatId", "VatAmount", "InterestRate", "InterestAmount", 
                                        "InterestRate", "InterestAmount",
                                        "BrandRate", "InterestAmount"
                                        };
                string[] oItemFields2 = { 
                                        "Description", "DescriptionClear", "ItemId", "UnitId", "ManageStock", "PurchasePrice", "ChargeRate", "ChargeAmount", 
                                        "CostPrice", "NetPriceVatExcluded", "NetPriceVatIncluded", "NetPriceVatExcludedWithDiscount", "NetPriceVatIncludedWithDiscount", "NetAmountVatExcluded", "NetAmountVatExcludedWithDiscount", "NetAmountVatIncluded", "NetAmountVatIncludedWithDiscount",
                                        "EcotaxId", "VatId", "VatAmount", "InterestRate", "InterestAmount", "NetInterestRate", "NetInterestAmount", 
                                        "BrandRate", "TotalInterestAmount"
                                        };
                DsToFields("Item", oLigneReliquat["code"].ToString(), oItemFields1, oItemFields2, ref oBddInsLigne);

                string[] oSaleDocumentLineFields1 = { "Description", "DescriptionClear" };
                string[] oSaleDocumentLineFields2 = { "Description", "DescriptionClear" };
                // Reads the same two description columns from the order's line for this item into
                // the collection that the item copy just filled.
                GetCustomDesc("SaleDocumentLine", "ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "' AND DocumentId='" + oOriginId + "'", oSaleDocumentLineFields1, oSaleDocumentLineFields2, ref oBddInsLigne);

                string[] oMntFields = { 
                                        "NetPriceVatExcluded", "NetPriceVatIncluded", "NetPriceVatExcludedWithDiscount", "NetPriceVatIncludedWithDiscount", "NetAmountVatExcluded", "NetAmountVatExcludedWithDiscount", "NetAmountVatIncluded", "NetAmountVatIncludedWithDiscount",
                                        "VatAmount", "InterestRate", "InterestAmount", "NetInterestRate", "NetInterestAmount", "BrandRate", "TotalInterestAmount"
                                        };
                // Same lookup for the price, amount, VAT and margin columns, keyed on the item and
                // the order. The amounts are then recomputed below for the picked quantity.
                GetCustomDesc("SaleDocumentLine", "ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "' AND DocumentId='" + oOriginId + "'", oMntFields, oMntFields, ref oBddInsLigne);

                // The movement id is read now but the counter is advanced only for stock-managed
                // items, so items without stock management do not use up a number. ManageStock
                // must be present in the collection, since ToString on a missing key throws.
                string oStockMovementId = AutoIncrement("StockMovement¤Id");

                if (oTestBdd == false)
                {
                    if (oBddInsLigne["ManageStock"].ToString() == "True")
                    {
                        NextAutoIncrement("StockMovement¤Id", 0);
                    }
                }

                // oTotNetHT is the line's net amount before discount and oTotCostPrice its cost,
                // both worked out from the unit price or cost and the picked quantity without
                // rounding.
                double oTotNetHT = CalculateNoRound(oBddInsLigne["NetPriceVatExcluded"], oReliquatPdaQte);
                double oTotCostPrice = CalculateNoRound(oBddInsLigne["CostPrice"], oReliquatPdaQte);

                // Remise Globale
                double oTotNetHTAvecEscompte = oTotNetHT - oTotNetHT * oRemiseGlobale / 100;

                // Both values come from the same call and are equal; they feed two separate
                // document sums, one for the excluded amount with shipping and one for the same
                // amount without ecotax.
                double oTotNetHTAvecEscompteAvecDosSansEcoTaxe1 = CalculateNoRound(oTotNetHTAvecEscompte.ToString(), "1");
                double oTotNetHTAvecEscompteAvecDosSansEcoTaxe2 = CalculateNoRound(oTotNetHTAvecEscompte.ToString(), "1");

                // The VAT uses the item's own rate from GetItemTvaRate, while the header's detail
                // slot holds the customer's default rate.
                double oTotNetVAT1 = VatCalculateNoRound(oTotNetHTAvecEscompteAvecDosSansEcoTaxe1.ToString(), GetItemTvaRate(oLigneReliquat["code"].ToString()));
                double oTotNetVAT2 = VatCalculateNoRound(oTotNetHTAvecEscompteAvecDosSansEcoTaxe1.ToString(), GetItemTvaRate(oLigneReliquat["code"].ToString()));

                // Every copy below holds either the discounted line amount, its VAT or their sum,
                // and each feeds its own document sum in the totals block further down.
                double oTotNetTTC1 = oTotNetHTAvecEscompteAvecDosSansEcoTaxe1 + oTotNetVAT2;
                double oTotNetTTC12 = oTotNetTTC1;
                double oTotNetHTDetail = oTotNetHTAvecEscompteAvecDosSansEcoTaxe1;
                double oTotNetVATDE1 = oTotNetVAT2;
                double oTotNetTTC22 = oTotNetTTC1;
                double oTotNetVATDE2 = oTotNetVAT2;
                double oDetTotNetVAT1 = oTotNetVAT2;
                double oDetTotNetVAT2 = oTotNetVAT2;

                // Amounts including VAT, before and after the global discount, for the
                // NetAmountVatIncluded fields.
                double oTotNetHT2 = oTotNetHT + VatCalculateNoRound(oTotNetHT.ToString(), GetItemTvaRate(oLigneReliquat["code"].ToString()));
                double oTotNetHTAvecEscompte2 = oTotNetHTAvecEscompte + VatCalculateNoRound(oTotNetHTAvecEscompte.ToString(), GetItemTvaRate(oLigneReliquat["code"].ToString()));

                // Per-unit figures: the discounted unit price with and without VAT gives
                // NetPriceVatIncludedWithDiscount and NetPriceVatIncludedWithParentDiscount.
                double oTotNetHT3 = CalculateNoRound(oBddInsLigne["NetPriceVatExcluded"], "1");
                double oTotNetHTAvecEscompte3 = oTotNetHT3 - oTotNetHT3 * oRemiseGlobale / 100;
                double oTotNetHTAvecEscompte3a = oTotNetHTAvecEscompte3 + VatCalculateNoRound(oTotNetHTAvecEscompte3.ToString(), GetItemTvaRate(oLigneReliquat["code"].ToString()));
                double oTotNetHT3a = oTotNetHT3 + VatCalculateNoRound(oTotNetHT3.ToString(), GetItemTvaRate(oLigneReliquat["code"].ToString()));

                // The line VAT is worked out from the discounted unit price and the quantity, then
                // from that amount and the item's VAT rate.
                double oTotVatLigne = CalculateNoRound(oTotNetHTAvecEscompte3.ToString(), oReliquatPdaQte);
                oTotVatLigne = VatCalculateNoRound(oTotVatLigne.ToString(), GetItemTvaRate(oLigneReliquat["code"].ToString()));

                double oTotNetTTC3a = CalculateNoRound(oTotNetHTAvecEscompte3.ToString(), oReliquatPdaQte);
                double oTotNetTTC3aFinal = oTotNetTTC3a + VatCalculateNoRound(oTotNetTTC3a.ToString(), GetItemTvaRate(oLigneReliquat["code"].ToString()));

                // Marge
                double oMargeUnitaire = oTotNetHTAvecEscompte3 - CalculateNoRound(oBddInsLigne["CostPrice"], "1");
                // The margin rate defaults to the item's InterestRate and is recomputed from cost
                // only when the cost is above zero, which avoids a division by zero. With a
                // discounted unit price of 12 and a cost of 8, the unit margin is 4 and the rate
                // 50.
                double oTauxMarge = double.Parse(oBddInsLigne["InterestRate"]);
                if (double.Parse(oBddInsLigne["CostPrice"]) > 0)
                {
                    oTauxMarge = 100.0 * (oMargeUnitaire / CalculateNoRound(oBddInsLigne["CostPrice"], "1"));
                }

                // NetInterestAmount is read here, before it is replaced by the unit margin below,
                // so the total margin comes from the copied value rather than the recomputed one.
                double oTotalMarge = CalculateNoRound(oBddInsLigne["NetInterestAmount"], oReliquatPdaQte);

                // These three are rounded to two decimals before being stored; the unrounded line
                // amounts feed the document sums.
                oTotNetTTC3a = Math.Round(oTotNetTTC3a, 2);
                oTotNetTTC3aFinal = Math.Round(oTotNetTTC3aFinal, 2);
                oTotalMarge = Math.Round(oTotalMarge, 2);

                // Indexer assignment replaces the values copied from the item and the order line,
                // whereas Add would append to them.
                oBddInsLigne["TotalDiscountRate"] = oRemiseGlobale.ToString();
                oBddInsLigne["NetAmountVatExcluded"] = oTotNetHT.ToString();
                oBddInsLigne["NetAmountVatExcludedWithDiscount"] = Math.Round(oTotNetHTAvecEscompte, 2).ToString();
                oBddInsLigne["NetAmountVatIncluded"] = oTotNetHT2.ToString();
                oBddInsLigne["NetAmountVatIncludedWithDiscount"] = Math.Round(oTotNetHTAvecEscompte2, 2).ToString();
                oBddInsLigne["NetPriceVatIncludedWithDiscount"] = Math.Round(oTotNetHTAvecEscompte3a, 2).ToString();
                oBddInsLigne["VatAmount"] = oTotVatLigne.ToString();
                oBddInsLigne["NetInterestRate"] = oTauxMarge.ToString();
                oBddInsLigne["NetInterestAmount"] = oMargeUnitaire.ToString();
                oBddInsLigne["TotalInterestAmount"] = oTotalMarge.ToString();
                oBddInsLigne["NetPriceVatExcludedWithDiscount"] = Math.Round(oTotNetHTAvecEscompte3, 2).ToString();

                // Quantity and RealQuantity are both the picked quantity, and the movement id is
                // attached only to stock-managed items.
                oBddInsLigne.Add("IsReferencedItem", "True");
                oBddInsLigne.Add("Quantity", oReliquatPdaQte);
                oBddInsLigne.Add("RealQuantity", oReliquatPdaQte);
                oBddInsLigne.Add("StorehouseId", oStock);
                if (oBddInsLigne["ManageStock"].ToString() == "True")
                {
                    oBddInsLigne.Add("StockMovementId", oStockMovementId);
                }

                oBddInsLigne.Add("NomenclatureLevel", "0");
                oBddInsLigne.Add("IsPrintable", "1");
                oBddInsLigne.Add("QuantityDecimalNumber", "0");

                // Date limite d'utilisation du lot
                string oLimitDate = "";
                // A picked lot or serial number is stored on the line; for lot-tracked items, the
                // limit date of the first matching TrackingStockItem row is kept as well, for the
                // line and for the stock movement.
                if (oReliquatPdaLot != "")
                {
                    oBddInsLigne.Add("TrackingNumber", oReliquatPdaLot);

                    TrackingMode oTrackingMode = GetTrackingMode(oLigneReliquat["code"].ToString());
                    if (oTrackingMode == TrackingMode.Lot)
                    {
                        object oGetLimitDate = oScalar("SELECT TOP 1 LimitDate FROM TrackingStockItem WHERE ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "' AND TrackingNumber='" + SqlEscape(oReliquatPdaLot) + "'");
                        if (oGetLimitDate != null)
                        {
                            oLimitDate = oGetLimitDate.ToString();
                            oBddInsLigne.Add("LimitDate", oGetLimitDate.ToString());
                        }
                    }
                }

                oBddInsLigne.Add("HasTrackingDispatch", "False");
                oBddInsLigne.Add("PricesDecimalNumber", "2");
                oBddInsLigne.Add("IsManagedByCountermark", "False");
                oBddInsLigne.Add("IsCountermarkInitiated", "False");
                oBddInsLigne.Add("UnitEcotaxAmountVatExcluded", "0");
                oBddInsLigne.Add("UnitEcotaxAmountVatIncluded", "0");
                oBddInsLigne.Add("EcotaxAmountVatExcluded", "0");
                oBddInsLigne.Add("EcotaxAmountVatIncluded", "0");
                oBddInsLigne.Add("DeliveryDate", System.DateTime.Now.ToString("dd/MM/yyyy 00:00:00"));
                oBddInsLigne.Add("ReturnState", "0");

                // Quantité commandée sur la commande d'origine
                string oOrderedQuantity = "0";
                // The ordered quantity sums every line of this item on the order, delivered ones
                // included; an empty SUM result keeps "0".
                object oGetOrderedQuantity = oScalar("SELECT SUM(Quantity) FROM SaleDocumentLine WHERE ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "' AND DocumentId='" + oOriginId + "'");
                if (oGetOrderedQuantity != null && oGetOrderedQuantity.ToString().Trim() != "")
                {
                    oOrderedQuantity = oGetOrderedQuantity.ToString();
                }

                oBddInsLigne.Add("OrderedQuantity", oOrderedQuantity);
                oBddInsLigne.Add("DeliveredQuantity", "0");

                // Reliquat restant à livrer
                string oRemainingQuantity = "0";
                // The item's remaining quantity from the in-memory table; there is at most one row
                // per item, and an item that is not on the order's open lines keeps "0".
                DataRow[] oLigneReliquatBdd = oBddArtReliquat.Tables[0].Select("code='" + SqlEscape(oLigneReliquat["code"].ToString().Trim()) + "'");
                if (oLigneReliquatBdd.Length == 1)
                {
                    oRemainingQuantity = oLigneReliquatBdd[0]["qtereliquat"].ToString();
                }

                oBddInsLigne.Add("RemainingQuantityToDeliver", oRemainingQuantity);
                // For VersionSix and VersionSixB, the whole picked quantity is left to invoice.
                if (VersionSix || VersionSixB)
                {
                    oBddInsLigne.Add("RemainingQuantityToInvoice", oReliquatPdaQte);
                }

                oBddInsLigne.Add("VatMode", "1");
                oBddInsLigne.Add("NumberOfItemByPackage", "0");
                oBddInsLigne.Add("Volume", "0");
                oBddInsLigne.Add("Weight", "0");
                oBddInsLigne.Add("NetWeight", "0");
                oBddInsLigne.Add("UseComponentVat", "False");
                // VersionSevenB leaves out the two distribution percentages.
                if (!VersionSevenB)
                {
                    oBddInsLigne.Add("ComponentDistributionPercentage", "0");
                    oBddInsLigne.Add("DistributionPercentage", "0");
                }

                // The Real amounts keep the unrounded values, while the matching NetAmount fields
                // above hold the rounded discounted amounts.
                oBddInsLigne.Add("RealNetAmountVatExcluded", oTotNetHT.ToString());
                oBddInsLigne.Add("RealNetAmountVatExcludedWithDiscount", oTotNetHTAvecEscompte.ToString());
                oBddInsLigne.Add("RealNetAmountVatIncluded", oTotNetHT2.ToString());
                oBddInsLigne.Add("RealNetAmountVatIncludedWithDiscount", oTotNetHTAvecEscompte2.ToString());
                oBddInsLigne.Add("RealNetAmountVatExcludedWithDiscountAndFinancialDiscount", oTotNetTTC3a.ToString());
                oBddInsLigne.Add("RealNetAmountVatIncludedWithDiscountAndFinancialDiscount", oTotNetTTC3aFinal.ToString());
                oBddInsLigne.Add("Discounts0_UnitDiscountRate", "0");
                oBddInsLigne.Add("Discounts0_UnitDiscountAmountVatExcluded", "0");
                oBddInsLigne.Add("Discounts0_UnitDiscountAmountVatIncluded", "0");
                oBddInsLigne.Add("Discounts0_DiscountType", "1");
                oBddInsLigne.Add("Discounts1_UnitDiscountRate", "0");
                oBddInsLigne.Add("Discounts1_UnitDiscountAmountVatExcluded", "0");
                oBddInsLigne.Add("Discounts1_UnitDiscountAmountVatIncluded", "0");
                oBddInsLigne.Add("Discounts1_DiscountType", "");
                oBddInsLigne.Add("Discounts2_UnitDiscountRate", "0");
                oBddInsLigne.Add("Discounts2_UnitDiscountAmountVatExcluded", "0");
                oBddInsLigne.Add("Discounts2_UnitDiscountAmountVatIncluded", "0");
                oBddInsLigne.Add("Discounts2_DiscountType", "");
                oBddInsLigne.Add("RealNetAmountVatExcludedWithParentDiscount", oTotNetHT.ToString());
                oBddInsLigne.Add("RealNetAmountVatIncludedWithParentDiscount", oTotNetHT2.ToString());
                // The sale price fields repeat the unit net prices read back from the collection,
                // so they must be added after those values are final.
                oBddInsLigne.Add("NetPriceVatExcludedWithParentDiscount", oBddInsLigne["NetPriceVatExcluded"]);
                oBddInsLigne.Add("NetPriceVatIncludedWithParentDiscount", oTotNetHT3a.ToString());
                oBddInsLigne.Add("NotIncluded", "False");
                oBddInsLigne.Add("SalePriceVatExcluded", oBddInsLigne["NetPriceVatExcluded"]);
                oBddInsLigne.Add("SalePriceVatIncluded", oBddInsLigne["NetPriceVatIncluded"]);
                oBddInsLigne.Add("IsPriceListApplied", "False");
                oBddInsLigne.Add("CanApplyPriceListOnComponent", "False");
                oBddInsLigne.Add("sysEditCounter", "1");

                string oEcoTaxeVatValue = "";

                // An ecotax amount including VAT, a, is made VAT-free with the header's default
                // rate b as 100 × a / (100 + b): with a = 1.20 and b = 20, the unit ecotax is
                // 1.00. Items with no Ecotax row keep the zero ecotax fields added above.
                object oGetEcotaxeLot = oScalar("SELECT AmountVatInclued FROM Ecotax WHERE Id='" + oBddInsLigne["EcotaxId"] + "'");
                if (oGetEcotaxeLot != null)
                {
                    if (oGetEcotaxeLot.ToString() != "")
                    {
                        oEcoTaxeVatValue = oGetEcotaxeLot.ToString();
                        oBddInsLigne["UnitEcotaxAmountVatIncluded"] = oEcoTaxeVatValue;

                        // (100 * a) / (100 + b) avec b = TVA appliquée à l'ecotaxe et a le montant d'ecotaxe
                        double unitEcotaxHT = 100.0 * (Calculate(oEcoTaxeVatValue, "1") / (100.0 + Calculate(oBddIns["DetailVatAmount0_DetailVatRate"], "1")));
                        double ecotaxHT = Calculate(unitEcotaxHT.ToString(), oReliquatPdaQte);

                        // The document sums take the unrounded amounts, while the line stores its
                        // unit and total ecotax rounded to two decimals.
                        oDocEcoTaxeAVI += Calculate(oEcoTaxeVatValue, oReliquatPdaQte);
                        oDocEcoTaxeAVF += ecotaxHT;

                        unitEcotaxHT = Math.Round(unitEcotaxHT, 2);
                        ecotaxHT = Math.Round(ecotaxHT, 2);

                        oBddInsLigne["UnitEcotaxAmountVatExcluded"] = unitEcotaxHT.ToString();
                        oBddInsLigne["EcotaxAmountVatIncluded"] = Calculate(oEcoTaxeVatValue, oReliquatPdaQte).ToString();
                        oBddInsLigne["EcotaxAmountVatExcluded"] = ecotaxHT.ToString();
                    }
                }

                // Ecotaxe Fin --------------------------- *
                oNBPrint = SqlIns("SaleDocumentLine", oBddInsLigne);
                
                // The line is inserted before its Id is looked up below; the movement and the
                // association rows need that Id.
                if (oTestBdd == false)
                {
                    oNonQuery(oNBPrint);
                }
                else
                {
                    ShowNVC(oBddInsLigne);
                }

                if (oTestBdd == false)
                {
                    // For stock-managed items, the picked quantity comes off the item's real and
                    // ordered stock and off its stock in the order's storehouse; the stock values
                    // are then recomputed as stock times Pump, for all of the item's StockItem
                    // rows.
                    if (oBddInsLigne["ManageStock"].ToString() == "True")
                    {
                        oNonQuery("UPDATE Item SET RealStock=RealStock - " + SqlNumber(oReliquatPdaQte) + ", OrderedQuantity=OrderedQuantity - " + SqlNumber(oReliquatPdaQte) + " WHERE Id='" + SqlEscape(oLigneReliquat["code"].ToString()) + "'");
                        oNonQuery("UPDATE Item SET StockValue=RealStock*Pump WHERE Id='" + SqlEscape(oLigneReliquat["code"].ToString()) + "'");
                        oNonQuery("UPDATE StockItem SET RealStock=RealStock - " + SqlNumber(oReliquatPdaQte) + ", OrderedQuantity=OrderedQuantity - " + SqlNumber(oReliquatPdaQte) + " WHERE ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "' AND StorehouseId='" + oStock + "'");
                        oNonQuery("UPDATE StockItem SET StockValue=RealStock*Pump WHERE ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "'");
                    }
                }

                string oDocumentLineId = "212100";
                object oId = null;
                if (oReliquatPdaLot != "")
                {
                    // The new line's Id is found by item, and by lot when there is one, within
                    // this note and at its own line order. It becomes the movement's
                    // DocumentLineId and the association's TransferedLineId.
                    oId = oScalar("SELECT Id FROM SaleDocumentLine WHERE ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "' AND TrackingNumber='" + SqlEscape(oReliquatPdaLot) + "' AND DocumentId='" + oIdBL + "' AND LineOrder=" + oOrder);
                }
                else
                {
                    oId = oScalar("SELECT Id FROM SaleDocumentLine WHERE ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "' AND DocumentId='" + oIdBL + "' AND LineOrder=" + oOrder);
                }
             
                // The Id found by item, lot, note and LineOrder becomes the movement's
                // DocumentLineId and the association's TransferedLineId.
                if (oTestBdd == false)
                {
                    oDocumentLineId = oId.ToString();
                }

                ArticleStock(oLigneReliquat["code"].ToString());

                // Mise à jour des mouvements de stock
                if (oBddInsLigne["ManageStock"].ToString() == "True")
                {
                    // The movement reuses the id read from the counter before the line was built,
                    // and records the exit as a negative quantity.
                    NameValueCollection oBddInsStk = new NameValueCollection(CommonFields);
                    oBddInsStk.Add("Id", oStockMovementId);
                    oBddInsStk.Add("ItemId", oLigneReliquat["code"].ToString());
                    oBddInsStk.Add("DocumentId", oIdBL);
                    oBddInsStk.Add("DocumentLineId", oDocumentLineId);
                    oBddInsStk.Add("StorehouseId", oStock);

                    oBddInsStk.Add("DocumentDate", System.DateTime.Now.ToString("dd/MM/yyyy 00:00:00"));
                    oBddInsStk.Add("DocumentOrder", oIdOrigin);
                    oBddInsStk.Add("DocumentNumber", oBLNumber);
                    oBddInsStk.Add("DocumentType", "1");
                    oBddInsStk.Add("DocumentSubType", "6");
                    oBddInsStk.Add("Quantity", "-" + oReliquatPdaQte);

                    // RealStock is read after the decrement above, so it is the stock left after
                    // this exit.
                    object oItemRealStock = oScalar("SELECT RealStock FROM Item WHERE Id='" + SqlEscape(oLigneReliquat["code"].ToString()) + "'");
                    double oRealStock = double.Parse(oItemRealStock.ToString());

                    double oUnitCost = 0.0;

                    if (oReliquatPdaLot != "")
                    {
                        // A lot's unit cost is taken from a StockMovement row for the same item
                        // and lot; none found leaves the cost at 0.
                        object oLotUnitCost = oScalar("SELECT UnitCost FROM StockMovement WHERE ItemId='" + oLigneReliquat["code"].ToString().Replace("'", "''") + "' AND TrackingNumber='" + SqlEscape(oReliquatPdaLot) + "'");
                        if (oLotUnitCost != null)
                        {
                            oUnitCost = double.Parse(oLotUnitCost.ToString());
                        }
                    }
                    else
                    {
                        double oSumEntrer = 0.0;
                        double oSumSortir = 0.0;

                        object oSumIn = oScalar("SELECT SUM(Cost) FROM StockMovement WHERE ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "' AND Quantity > 0");
                        if (oSumIn != null && oSumIn.ToString() != "")
                        {
                            oSumEntrer = double.Parse(oSumIn.ToString());
                        }

                        object oSumOut = oScalar("SELECT SUM(Cost) FROM StockMovement WHERE ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "' AND Quantity < 0");
                        if (oSumOut != null && oSumOut.ToString() != "")
                        {
                            oSumSortir = double.Parse(oSumOut.ToString());
                        }

                        // Calcul du PMP
                        if (oRealStock > 0)
                        {
                            // Average unit cost over the stock before this exit: entries 1000,
                            // exits 400, stock after of 8 and 2 picked give 600 / 10 = 60. A stock
                            // of zero or less leaves the cost at 0.
                            oUnitCost = (oSumEntrer - oSumSortir) / (oRealStock +  double.Parse(oReliquatPdaQte));
                        }
                    }

                    // The movement's cost is the picked quantity times the unit cost, 2 × 60 = 120
                    // in the example.
                    double oCost = double.Parse(oReliquatPdaQte) * oUnitCost;
                    double oTotalStockV2 = 0.0;
                    
                    // The running stock value comes from the item's movement with the highest Id,
                    // minus this exit's cost; with no earlier movement it is 0.
                    object oGetStockValue = oScalar("SELECT TOP 1 StockValue FROM StockMovement WHERE ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "' ORDER BY Id DESC");

                    if (oGetStockValue == null)
                    {
                        oTotalStockV2 = 0.0;
                    }
                    else
                    {
                        oTotalStockV2 = double.Parse(oGetStockValue.ToString()) - oCost;
                    }

                    oBddInsStk.Add("UnitCost", oUnitCost.ToString());
                    oBddInsStk.Add("Cost", oCost.ToString());
                    oBddInsStk.Add("Pump", oUnitCost.ToString());
                    oBddInsStk.Add("RealStock", oRealStock.ToString());
                    oBddInsStk.Add("StockValue", oTotalStockV2.ToString());

                    oBddInsStk.Add("MovementType", "0"); 

                    if (oReliquatPdaLot != "")
                    {
                        // For lots, the TrackingStockItem row in the order's storehouse loses the
                        // raw picked quantity, converted by SqlNumber, and its value is recomputed
                        // from UnitValue.
                        if (oBddInsLigne["ManageStock"].ToString() == "True")
                        {
                            oNonQuery("UPDATE TrackingStockItem SET RealStock=RealStock - " + SqlNumber(oLigneReliquat["qte"].ToString()) + " WHERE ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "' AND TrackingNumber='" + SqlEscape(oReliquatPdaLot) + "' AND StorehouseId='" + oStock + "'");
                            oNonQuery("UPDATE TrackingStockItem SET StockValue = RealStock*UnitValue WHERE ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "' AND TrackingNumber='" + SqlEscape(oReliquatPdaLot) + "' AND StorehouseId='" + oStock + "'");
                        }

                        // Read after that decrement, so the movement records the lot's stock left;
                        // a missing row records 0.
                        double oTrackingRealStock = 0.0;
                        object oRealStockTrack = oScalar("SELECT RealStock FROM TrackingStockItem WHERE ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "' AND TrackingNumber='" + SqlEscape(oReliquatPdaLot) + "' AND StorehouseId='" + oStock + "'");
                        
                        if (oRealStockTrack != null)
                        {
                            oTrackingRealStock = double.Parse(oRealStockTrack.ToString());
                        }
                        else
                        { 
                            oTrackingRealStock = 0.0;
                        }

                        if (oLimitDate != "")
                        {
                            oBddInsStk.Add("LimitDate", oLimitDate);
                        }

                        oBddInsStk.Add("TrackingNumber", oReliquatPdaLot);
                        oBddInsStk.Add("TrackingRealStock", oTrackingRealStock.ToString());
                        oBddInsStk.Add("TrackingPump", "0");
                        oBddInsStk.Add("TrackingStockValue", "0");
                    }
                    else
                    {
                        // Without a lot, the tracking fields repeat the item's stock, unit cost
                        // and stock value.
                        oBddInsStk.Add("TrackingRealStock", oRealStock.ToString());
                        oBddInsStk.Add("TrackingPump", oUnitCost.ToString());
                        oBddInsStk.Add("TrackingStockValue", oTotalStockV2.ToString());
                    } 

                    oNBPrint = SqlIns("StockMovement", oBddInsStk);
                    if (oTestBdd == false)
                    {
                        oNonQuery(oNBPrint);
                    }
                }

                // Totaux document
                oDocTotalHT += oTotNetHT;
                // Adds the line's figures to the document sums; the cost price goes through
                // Calculate with false as a third argument, unlike the line's own CostPrice.
                oDocTotalCostPrice += Calculate(oBddInsLigne["CostPrice"], oReliquatPdaQte, false);
                oDocMontantEscompte += oTotNetHTAvecEscompte;
                oDocAVF += oTotNetHTAvecEscompteAvecDosSansEcoTaxe1;
                oDocAVFEscompte += oTotNetHTAvecEscompteAvecDosSansEcoTaxe2;

                oDocVentilationMontantTVA += oTotNetVAT1;
                oDocTVA += oTotNetVAT2;
                oDocAVI += oTotNetTTC1;
                oDocTotalDueAmount += oTotNetTTC12;
                oDocAVFFinalFec += oTotNetHTDetail;
                oDocTVAFec += oTotNetVATDE1;
                oDocAVIFec += oTotNetTTC22;
                oDocVentilationMontantTVAAvecAcompteMaisSansEcoTax += oTotNetVATDE2;
                oDocAVA += oDetTotNetVAT1;
                oAVA2 += oDetTotNetVAT2;

                // Advanced only after the line's Id was looked up by LineOrder and its movement
                // inserted; advancing it earlier would make that lookup miss the line.
                oOrder += 100;

                // Mise à jour de la quantité déjà livrée sur la commande
                DataRow[] oResultatLigneOrigine = null;
                // With a lot, the order lines carrying that same tracking number or none at all
                // are updated and linked.
                if (oReliquatPdaLot != "")
                {
                    oResultatLigneOrigine = oArtToOrigine.Tables[0].Select("ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "' AND (TrackingNumber='" + SqlEscape(oReliquatPdaLot) + "' OR ISNULL(TrackingNumber, '')='')");
                }
                else
                {
                    oResultatLigneOrigine = oArtToOrigine.Tables[0].Select("ItemId='" + SqlEscape(oLigneReliquat["code"].ToString()) + "'");
                }

                // Each matching order line gets the delivered quantity, remaining quantity and
                // state worked out at the start. Two picked rows of the same item rewrite the same
                // lines with the same values, and each adds its own association rows.
                foreach (DataRow oLigElemnetOriginebis in oResultatLigneOrigine)
                {
                    oNonQuery("UPDATE SaleDocumentLine SET DeliveredQuantity=" + SqlNumber(oLigElemnetOriginebis["DeliveredQuantity"]) + ", RemainingQuantityToDeliver=" + SqlNumber(oLigElemnetOriginebis["RemainingQuantityToDeliver"]) + ", DeliveryState='" + oLigElemnetOriginebis["DeliveryState"].ToString() + "' WHERE Id='" + oLigElemnetOriginebis["Id"].ToString() + "'");
                    // Each association links one order line to the new note line and carries the
                    // quantity of this picked row, not the share given to that order line.
                    NameValueCollection oLstCommonField = new NameValueCollection(CommonFields);
                    oLstCommonField.Add("Id", "NEWID()");
                    oLstCommonField.Add("OriginDocumentId", oOriginId);
                    oLstCommonField.Add("OriginLineId", oLigElemnetOriginebis["Id"].ToString());
                    oLstCommonField.Add("OriginDocumentType", "1");
                    oLstCommonField.Add("OriginDocumentSubType", "2");
                    oLstCommonField.Add("TransferedLineId", oDocumentLineId);
                    oLstCommonField.Add("TransferedDocumentType", "1");
                    oLstCommonField.Add("TransferedDocumentSubType", "3");
                    oLstCommonField.Add("TransferedDocumentId", oIdBL);
                    oLstCommonField.Add("Quantity", oReliquatPdaQte);
                    oLstCommonField.Add("RealQuantity", oReliquatPdaQte);
                    oLstCommonField.Add("IsCountermark", "False");
                    oNBPrint = SqlIns("DocumentLineAssociation", oLstCommonField);
                    oNonQuery(oNBPrint);
                }
            }

            // VersionSixB adds a SaleDocumentEx row, keyed on the note's Id, with zero
            // furniture-ecotax amounts for the document and for detail slots 0 to 5.
            if (VersionSixB)
            {
                NameValueCollection ecotaxeTTC = new NameValueCollection();

                ecotaxeTTC.Add("Id", oIdBL);
                ecotaxeTTC.Add("EcotaxFurnitureAmountVatExcluded", "0");
                ecotaxeTTC.Add("EcotaxFurnitureVatAmount", "0");
                ecotaxeTTC.Add("EcotaxFurnitureAmountVatIncluded", "0");

                ecotaxeTTC.Add("EcotaxFurnitureAmountVatExcludedIncludedToDueAmount", "0");
                ecotaxeTTC.Add("EcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                ecotaxeTTC.Add("EcotaxFurnitureAmountIncludedToDueAmount", "0");

                ecotaxeTTC.Add("CurrencyEcotaxFurnitureVatAmount", "0");
                ecotaxeTTC.Add("CurrencyEcotaxFurnitureAmountVatExcluded", "0");
                ecotaxeTTC.Add("CurrencyEcotaxFurnitureAmountVatIncluded", "0");

                ecotaxeTTC.Add("CurrencyEcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                ecotaxeTTC.Add("CurrencyEcotaxFurnitureAmountVatExcludedIncludedToDueAmount", "0");
                ecotaxeTTC.Add("CurrencyEcotaxFurnitureAmountIncludedToDueAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount0_EcotaxFurnitureAmountVatExcluded", "0");
                ecotaxeTTC.Add("DetailVatAmount0_EcotaxFurnitureAmountVatIncluded", "0");
                ecotaxeTTC.Add("DetailVatAmount0_EcotaxFurnitureVatAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount0_TaxFurnitAmountVatExcludedIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount0_TaxFurnitAmountVatIncludedIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount0_EcotaxFurnitureVatAmountIncludedToDueAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount0_CurrencyEcotaxFurnitureAmountVatExcluded", "0");
                ecotaxeTTC.Add("DetailVatAmount0_CurrencyEcotaxFurnitureAmountVatIncluded", "0");
                ecotaxeTTC.Add("DetailVatAmount0_CurrencyEcotaxFurnitureVatAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount0_CurTaxFurnitAmountVatExcludIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount0_CurTaxFurnitAmountVatIncludIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount0_CurEcotaxFurnitureVatAmountIncludedToDueAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount1_EcotaxFurnitureAmountVatExcluded", "0");
                ecotaxeTTC.Add("DetailVatAmount1_EcotaxFurnitureAmountVatIncluded", "0");
                ecotaxeTTC.Add("DetailVatAmount1_EcotaxFurnitureVatAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount1_TaxFurnitAmountVatExcludedIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount1_TaxFurnitAmountVatIncludedIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount1_EcotaxFurnitureVatAmountIncludedToDueAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount1_CurrencyEcotaxFurnitureAmountVatExcluded", "0");
                ecotaxeTTC.Add("DetailVatAmount1_CurrencyEcotaxFurnitureAmountVatIncluded", "0");
                ecotaxeTTC.Add("DetailVatAmount1_CurrencyEcotaxFurnitureVatAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount1_CurTaxFurnitAmountVatExcludIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount1_CurTaxFurnitAmountVatIncludIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount1_CurEcotaxFurnitureVatAmountIncludedToDueAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount2_EcotaxFurnitureAmountVatExcluded", "0");
                ecotaxeTTC.Add("DetailVatAmount2_EcotaxFurnitureAmountVatIncluded", "0");
                ecotaxeTTC.Add("DetailVatAmount2_EcotaxFurnitureVatAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount2_TaxFurnitAmountVatExcludedIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount2_TaxFurnitAmountVatIncludedIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount2_EcotaxFurnitureVatAmountIncludedToDueAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount2_CurrencyEcotaxFurnitureAmountVatExcluded", "0");
                ecotaxeTTC.Add("DetailVatAmount2_CurrencyEcotaxFurnitureAmountVatIncluded", "0");
                ecotaxeTTC.Add("DetailVatAmount2_CurrencyEcotaxFurnitureVatAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount2_CurTaxFurnitAmountVatExcludIncludedToDueAmount", "0"); 
                ecotaxeTTC.Add("DetailVatAmount2_CurTaxFurnitAmountVatIncludIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount2_CurEcotaxFurnitureVatAmountIncludedToDueAmount", "0");
                
                ecotaxeTTC.Add("DetailVatAmount3_EcotaxFurnitureAmountVatExcluded", "0");
                ecotaxeTTC.Add("DetailVatAmount3_EcotaxFurnitureAmountVatIncluded", "0");
                ecotaxeTTC.Add("DetailVatAmount3_EcotaxFurnitureVatAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount3_TaxFurnitAmountVatExcludedIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount3_TaxFurnitAmountVatIncludedIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount3_EcotaxFurnitureVatAmountIncludedToDueAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount3_CurrencyEcotaxFurnitureAmountVatExcluded", "0");
                ecotaxeTTC.Add("DetailVatAmount3_CurrencyEcotaxFurnitureAmountVatIncluded", "0");
                ecotaxeTTC.Add("DetailVatAmount3_CurrencyEcotaxFurnitureVatAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount3_CurTaxFurnitAmountVatExcludIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount3_CurTaxFurnitAmountVatIncludIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount3_CurEcotaxFurnitureVatAmountIncludedToDueAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount4_EcotaxFurnitureAmountVatExcluded", "0");
                ecotaxeTTC.Add("DetailVatAmount4_EcotaxFurnitureAmountVatIncluded", "0");
                ecotaxeTTC.Add("DetailVatAmount4_EcotaxFurnitureVatAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount4_TaxFurnitAmountVatExcludedIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount4_TaxFurnitAmountVatIncludedIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount4_EcotaxFurnitureVatAmountIncludedToDueAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount4_CurrencyEcotaxFurnitureAmountVatExcluded", "0");
                ecotaxeTTC.Add("DetailVatAmount4_CurrencyEcotaxFurnitureAmountVatIncluded", "0");
                ecotaxeTTC.Add("DetailVatAmount4_CurrencyEcotaxFurnitureVatAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount4_CurTaxFurnitAmountVatExcludIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount4_CurTaxFurnitAmountVatIncludIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount4_CurEcotaxFurnitureVatAmountIncludedToDueAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount5_EcotaxFurnitureAmountVatExcluded", "0");
                ecotaxeTTC.Add("DetailVatAmount5_EcotaxFurnitureAmountVatIncluded", "0");
                ecotaxeTTC.Add("DetailVatAmount5_EcotaxFurnitureVatAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount5_TaxFurnitAmountVatExcludedIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount5_TaxFurnitAmountVatIncludedIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount5_EcotaxFurnitureVatAmountIncludedToDueAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount5_CurrencyEcotaxFurnitureAmountVatExcluded", "0");
                ecotaxeTTC.Add("DetailVatAmount5_CurrencyEcotaxFurnitureAmountVatIncluded", "0");
                ecotaxeTTC.Add("DetailVatAmount5_CurrencyEcotaxFurnitureVatAmount", "0");

                ecotaxeTTC.Add("DetailVatAmount5_CurTaxFurnitAmountVatExcludIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount5_CurTaxFurnitAmountVatIncludIncludedToDueAmount", "0");
                ecotaxeTTC.Add("DetailVatAmount5_CurEcotaxFurnitureVatAmountIncludedToDueAmount", "0");

                oNBPrint = SqlIns("SaleDocumentEx", ecotaxeTTC);
                if (oTestBdd == false)
                {
                    oNonQuery(oNBPrint);
                }
            }

            // Copies the order's annex lines not marked "Done", that is those placed after its
            // first other line, to the end of the note in their original order.
            foreach (DataRow oLigneBLInsfinal in oBLIns.Tables[0].Rows)
            {
                // Lignes annexes restantes de la commande d'origine
                if (oLigneBLInsfinal["LineType"].ToString() == "4")
                {
                    if ((oLstIdentifiantParcouru[oLigneBLInsfinal["Id"].ToString()] == null) || (oLstIdentifiantParcouru[oLigneBLInsfinal["Id"].ToString()] == ""))
                    {
                        NameValueCollection oLigneSpecialDocOrigine = new NameValueCollection(CommonFields);

                        oLigneSpecialDocOrigine.Add("Id", "NEWID()");
                        oLigneSpecialDocOrigine.Add("DocumentId", oIdBL);
                        oLigneSpecialDocOrigine.Add("LineType", oLigneBLInsfinal["LineType"].ToString());
                        oLigneSpecialDocOrigine.Add("LineOrder", oOrder.ToString());
                        oLigneSpecialDocOrigine.Add("VatMode", "NULL");
                        oLstIdentifiantParcouru[oLigneBLInsfinal["Id"].ToString()] = "Done";

                        for (int i = 0; i < oBLIns.Tables[0].Columns.Count; i++)
                        {
                            // Si le champ est éditable
                            if ((oLstChampEquivalence[oBLIns.Tables[0].Columns[i].ColumnName] == null) || (oLstChampEquivalence[oBLIns.Tables[0].Columns[i].ColumnName] == ""))
                            {
                                if (oLigneBLInsfinal[i].ToString().Trim() != "")
                                {
                                    oLigneSpecialDocOrigine.Add(oBLIns.Tables[0].Columns[i].ColumnName, oLigneBLInsfinal[i].ToString().Trim());
                                }
                            }
                        }

                        oOrder += 100;

                        oNBPrint = SqlIns("SaleDocumentLine", oLigneSpecialDocOrigine);
                        if (oTestBdd == false)
                        {
                            oNonQuery(oNBPrint);
                        }
                        else
                        {
                            ShowNVC(oLigneSpecialDocOrigine);
                        }
                    }
                }
            }

            // The excluded amounts are combined with the header's shipping amount, and the
            // included amount is built from that result and the summed VAT.
            oDocAVF = Calculate(oDocAVF.ToString(), "1", oBddIns["ShippingAmountVatExcluded"]);
            oDocAVFEscompte = Calculate(oDocAVFEscompte.ToString(), "1", oBddIns["ShippingAmountVatExcluded"]);
            oDocAVI = Calculate(oDocAVF.ToString(), "1", oDocTVA.ToString());
            oDocTotalDueAmount = oDocAVI;
            // These sums are replaced by the document-level values just computed, so the per-line
            // sums made in the loop are no longer used for them.
            oDocAVFFinalFec = oDocAVF;
            oDocTVAFec = oDocVentilationMontantTVA;
            oDocAVIFec = oDocAVI;
            oDocVentilationMontantTVAAvecAcompteMaisSansEcoTax = oDocVentilationMontantTVA;
            oDocAVA = oDocVentilationMontantTVA;
            oAVA2 = oDocVentilationMontantTVA;

            // DiscountAmount is the VAT helper applied to the undiscounted total, with the global
            // discount rate as its percentage.
            double oDocTVATemp = VatCalculate(oDocTotalHT.ToString(), oBddIns["DiscountRate"]);
            double oDocAVFFinal = oDocAVF;

            oDocMontantEscompte = Math.Round(oDocMontantEscompte, 2);

            // The ecotax VAT is the difference between the summed included and excluded ecotax
            // amounts.
            oDocEcoTaxeTVA = oDocEcoTaxeAVI - oDocEcoTaxeAVF;

            // Règlements
            if (ReglementId != null && ReglementMontant != null)
            {
                // Three settlement slots are read, so both arrays must hold at least three entries
                // when they are passed.
                for (int i = 0; i < 3; i++)
                {
                    // A slot is skipped when its payment type is empty or its amount is exactly
                    // the string "0".
                    if (ReglementId[i] != "" && ReglementMontant[i] != "0")
                    {
                        // Each settlement comes off the amount due: 120 due with settlements of 50
                        // and 20 leaves 50. The ecotax is added after this, when the option is on.
                        oDocTotalDueAmount -= double.Parse(ReglementMontant[i].Replace('.', ','));

                        NameValueCollection oBddInsReg = new NameValueCollection(CommonFields);

                        // Each settlement is a deposit tied to the note through
                        // AssociatedDeliveryId, for the full amount and with all of it still
                        // remaining.
                        oBddInsReg.Add("Id", "NEWID()");
                        oBddInsReg.Add("ThirdId", CustomerId);
                        oBddInsReg.Add("SettlementDate", "CURRENT_TIMESTAMP");
                        oBddInsReg.Add("PaymentTypeId", ReglementId[i]);
                        oBddInsReg.Add("Amount", ReglementMontant[i].Replace('.', ','));
                        oBddInsReg.Add("RemainingAmount", ReglementMontant[i].Replace('.', ','));
                        oBddInsReg.Add("CurrencyRemainingAmount", "0");
                        oBddInsReg.Add("ValidationState", "0");
                        oBddInsReg.Add("IsLiquidated", "False");
                        oBddInsReg.Add("LiquidationAmount", "0");
                        oBddInsReg.Add("TransferedLiquidationAmount", "0");
                        oBddInsReg.Add("LiquidationAccountingTransferState", "0");
                        oBddInsReg.Add("AccountingTransferMode", "1");
                        oBddInsReg.Add("AssociatedDeliveryId", oIdBL);
                        oBddInsReg.Add("CurrencyConversionRate", "0");
                        oBddInsReg.Add("CurrencyAmount", "0");
                        oBddInsReg.Add("CurrencyExchangeDifference", "False");
                        oBddInsReg.Add("PreviousLiquidationType", "0");
                        oBddInsReg.Add("IsDeposit", "True");

                        oNBPrint = SqlIns("SaleSettlement", oBddInsReg);
                        if (oTestBdd == false)
                        {
                            oNonQuery(oNBPrint);
                            // The customer's current amount goes down by the settlement, converted
                            // to an SQL number by SqlNumber.
                            oNonQuery("UPDATE Customer SET CurrentAmount=CurrentAmount - " + SqlNumber(ReglementMontant[i]) + " WHERE Id='" + SqlEscape(CustomerId) + "'");
                        }
                        else
                        {
                            ShowNVC(oBddInsReg);
                        }
                    }
                }
            }

            // The option is interpreted again, with the same result, for the final update below.
            if (IncEcoTax == null)
            {
                IncludeEcotax = false;
            }
            else
            {
                if (IncEcoTax.ToString() == "True")
                {
                    IncludeEcotax = true;
                }
                else
                {
                    IncludeEcotax = false;
                }
            }

            // Closing update of the note header with the line-based totals, replacing the amounts
            // inserted with the header.
            NameValueCollection oBddUpd = new NameValueCollection();
            oBddUpd.Add("AmountVatExcluded", oDocTotalHT.ToString());
            oBddUpd.Add("CostPrice", oDocTotalCostPrice.ToString());
            oBddUpd.Add("DiscountAmount", oDocTVATemp.ToString());
            oBddUpd.Add("AmountWithFinancialDiscount", oDocAVFFinal.ToString());
            oBddUpd.Add("AmountVatExcludedWithDiscount", oDocMontantEscompte.ToString());
            oBddUpd.Add("AmountVatExcludedWithDiscountAndShipping", oDocAVF.ToString());
            oBddUpd.Add("AmountVatExcludedWithDiscountAndShippingWithoutEcotax", oDocAVFEscompte.ToString());
            oBddUpd.Add("VatAmountWithoutEcotax", oDocVentilationMontantTVA.ToString());

            // With the ecotax option off, the VAT, included and due amounts exclude ecotax; with
            // it on, the ecotax VAT and included amount are added to them.
            if (IncludeEcotax == false)
            {
                oBddUpd.Add("VatAmount", Math.Round(oDocTVA, 2).ToString());
                oBddUpd.Add("AmountVatIncluded", oDocAVI.ToString());
                oBddUpd.Add("TotalDueAmount", oDocTotalDueAmount.ToString());
                oBddUpd.Add("DetailVatAmount0_DetailAmountVatIncluded", oDocAVIFec.ToString());
            }
            else
            {
                oBddUpd.Add("VatAmount", Math.Round(oDocTVA + oDocEcoTaxeTVA, 2).ToString());
                oBddUpd.Add("AmountVatIncluded", (oDocAVI + oDocEcoTaxeAVI).ToString());
                oBddUpd.Add("TotalDueAmount", (oDocTotalDueAmount + oDocEcoTaxeAVI).ToString());
                oBddUpd.Add("DetailVatAmount0_DetailAmountVatIncluded", (oDocAVIFec + oDocEcoTaxeAVI).ToString());
            }

            oBddUpd.Add("DetailVatAmount0_DetailAmountVatExcluded", oDocAVFFinalFec.ToString());
            oBddUpd.Add("DetailVatAmount0_DetailVatAmount", oDocTVAFec.ToString());
            oBddUpd.Add("DetailVatAmount0_DetailVatAmountWithoutDepositAmount", oDocVentilationMontantTVAAvecAcompteMaisSansEcoTax.ToString());
            oBddUpd.Add("DetailVatAmount0_VatAmountOnDebit", oDocAVA.ToString());
            oBddUpd.Add("DetailVatAmount0_VatAmountOnDebitWithoutDeposit", oAVA2.ToString());

            // The ecotax figures are written in both cases; only the totals above depend on the
            // option.
            oBddUpd.Add("EcoTaxAmountVatIncluded", oDocEcoTaxeAVI.ToString());
            oBddUpd.Add("EcotaxAmountVatExcluded", oDocEcoTaxeAVF.ToString());
            oBddUpd.Add("EcotaxVatAmount", oDocEcoTaxeTVA.ToString());
            oBddUpd.Add("DetailVatAmount0_EcotaxAmountVatExcluded", oDocEcoTaxeAVF.ToString());
            oBddUpd.Add("DetailVatAmount0_EcotaxAmountVatIncluded", oDocEcoTaxeAVI.ToString());
            oBddUpd.Add("DetailVatAmount0_EcotaxVatAmount", oDocEcoTaxeTVA.ToString());

            // SqlUpd targets the note by the Id read back after the header insert.
            oNBPrint = SqlUpd("SaleDocument", oBddUpd, oIdBL);
            if (oTestBdd == false)
            {
                oNonQuery(oNBPrint);
            }
            else
            {
                ShowNVC(oBddUpd);
            }

            // Runs after the header update, with the picked rows, the note's Id and the ecotax
            // values.
            GetTVARatesBL(oDs, oIdBL, IncludeEcotax, oDocEcoTaxeTVA, oDocEcoTaxeAVI);

            // The order gets the delivery state worked out at the start, "1" or "2", and a link to
            // this note through TransferedDocumentId.
            NameValueCollection oBddUpdate = new NameValueCollection();
            oBddUpdate.Add("DeliveryState", oDeliveryStateForGB);
            oBddUpdate.Add("TransferedDocumentId", oIdBL);
            oNBPrint = SqlUpd("SaleDocument", oBddUpdate, oOriginId);

            if (oTestBdd == false)
            {
                oNonQuery(oNBPrint);
            }
            else
            {
                Print(oNBPrint);
            }

            // Only reached when every step ran without an early return.
            return "OK";
        }

        /// <summary>
        /// Turns a number string in comma or dot form into an invariant SQL literal: "2,5" becomes
        /// "2.5" and "3" stays "3". Any comma is read as the decimal mark, so the value must not be
        /// null and must not carry both separators, or the parse fails.
        /// </summary>
        private static string SqlNumber(string value)
        {
            return double.Parse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }
    }
}
