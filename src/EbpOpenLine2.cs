/*
 * Records a stock receipt in the database from the rows of a DataSet's first table, whose columns
 * are code, qte, lot, dep and loc. CheckArticles and CheckReport are read-only checks that return
 * text to show the user. InsBEPME_STR first rejects the whole batch if any row fails its
 * stock-management or serial checks. It then inserts one StockDocument header and, for each row, a
 * StockDocumentLine, stock updates, tracking rows and a StockMovement. The constructor fills
 * CommonFields, and every record built here starts as a copy of it, so the four audit columns are
 * on each insert.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using System.Windows.Forms;

namespace GalleDor
{
    partial class EbpOpenLine2
    {
        /// <summary>
        /// Server, user and password are only stored and returned by their properties. The
        /// constructor does not set them.
        /// </summary>
        private string ebpServer;
        private string ebpUser;
        private string ebpPass;
        private string ebpName;
        /// <summary>
        /// Set by the constructor through the EbpConnectionString property, together with EbpName.
        /// </summary>
        private string ebpConnectionString;
        // Common Fields : constants... and always the same
        private NameValueCollection CommonFields = new NameValueCollection();

        /// <summary>
        /// Only held and exposed through RtPrint. None of the shown methods read it.
        /// </summary>
        private RichTextBox rtPrint;

        // BL Category Id, to recuperate Print Template
        public string BLReportCategoryId = "3966cce8-cf0d-4569-b195-d17af81f4c51";
        // BRF Category Id, to recuperate Print Template
        public string BRFReportCategoryId = "c7655e6b-c897-424f-93c8-c656059ce12c";

        // ********************************
        // Constructors
        // ********************************
        public EbpOpenLine2(string ebpConnectionString, string ebpName)
        {
            // FillCommonFields must run only once per instance. NameValueCollection.Add on an
            // existing key appends a second value instead of replacing it, so a second call would
            // double every audit field.
            this.EbpConnectionString = ebpConnectionString;
            this.EbpName = ebpName;
            FillCommonFields();

        }


        // ********************************
        // Properties Get and set to externalize private members 
        // Get and Set a parameter 
        // So you can use it to have a set property
        // external to the object 
        // or internal to the object ( private members )
        // C# also allow you to have one set and one get
        // for the same property
        // *********************************

        public string EbpServer
        {
            set
            {
                this.ebpServer = value;
            }
            get
            {
                return this.ebpServer;
            }
        }
        public string EbpUser
        {
            set
            {
                this.ebpUser = value;
            }
            get
            {
                return this.ebpUser;
            }

        }
        public string EbpPass
        {
            set
            {
                this.ebpPass = value;
            }
            get
            {
                return this.ebpPass;
            }
        }
        public string EbpName
        {
            set
            {
                this.ebpName = value;
            }
            get
            {
                return this.ebpName;
            }
        }
        public string EbpConnectionString
        {
            set
            {
                ebpConnectionString = value;
            }
            get
            {
                return ebpConnectionString;
            }
        }

        /// <summary>
        /// Plain accessor pair over rtPrint, with no checks on the value.
        /// </summary>
        public RichTextBox RtPrint
        {
            get
            {

                return rtPrint;
            }
            set
            {
                rtPrint = value;
            }
        }

        public void CheckColis()
        {
        }

        /// <summary>
        /// These values are SQL text, not .NET values: CURRENT_TIMESTAMP is the SQL keyword for the
        /// current time, and "ADM" is the user written to the audit columns. Every StockDocument,
        /// StockDocumentLine, TrackingStockItem and StockMovement built below copies these four
        /// entries.
        /// </summary>
        private void FillCommonFields()
        {
            CommonFields.Add("sysCreatedDate", "CURRENT_TIMESTAMP");
            CommonFields.Add("sysCreatedUser", "ADM");
            CommonFields.Add("sysModifiedDate", "CURRENT_TIMESTAMP");
            CommonFields.Add("sysModifiedUser", "ADM");
        }

        /// <summary>
        /// Each row of the first table is checked one at a time against the Item table by its code.
        /// The code treats a null oScalar result as "no such item". Example: codes A1 and ZZ where
        /// only A1 exists return "Articles Inconnus :\r\nZZ\r\n". An empty string means every code
        /// was found. A code that is missing and appears twice is listed twice.
        /// </summary>
        public string CheckArticles(DataSet oDs)
        {
            StringBuilder sbUnknown = new StringBuilder();
            object result;
            // Select() with no filter returns every row of the table, so no row is skipped.
            DataRow[] rows = oDs.Tables[0].Select();
            foreach (DataRow itemRow in rows)
            {
                // Check if Present in Item table
                result = oScalar("SELECT A.Id as code FROM Item as A WHERE A.Id='" + itemRow["code"].ToString().Replace("'", "''") + "'");
                if (result == null)
                {
                    sbUnknown.Append(itemRow["code"].ToString() + "\r\n");
                }
            }
            if (sbUnknown.Length > 0)
            {
                return "Articles Inconnus :\r\n" + sbUnknown.ToString();
            }
            return "";
        }


        /// <summary>
        /// Looks up a default report for each of the two category ids held in the public fields.
        /// Both lookups always run, so both messages can be returned together, separated by a line
        /// break. "OK" is returned only when both lookups gave a non-null result.
        /// </summary>
        public string CheckReport()
        {
            string toReturn = "";
            object result = oScalar("SELECT TOP 1 ReportId FROM EbpSysDefaultReport WHERE ReportCategoryId='" + BLReportCategoryId + "'");
            if (result == null)
            {
                toReturn += "Impossible de trouver le Modèle d'impression des Bons de livraison\r\n";
            }
            result = oScalar("SELECT TOP 1 ReportId FROM EbpSysDefaultReport WHERE ReportCategoryId='" + BRFReportCategoryId + "'");
            if (result == null)
            {
                toReturn += "Impossible de trouver le Modèle d'impression des Bons de réception";
            }
            // The caller can compare the result to "OK"; any other text is the list of missing
            // templates.
            if (toReturn == "") { toReturn = "OK"; }
            return toReturn;
        }

        /// <summary>
        /// Returns "OK" on success, "PB" when the header insert fails or any exception is thrown,
        /// or a message listing the blocking items. VersionSevenB picks the counter key and adds
        /// the SerialId column. VersionSix adds LocationId to tracking rows and movements. All
        /// validation runs over every row before anything is written, so a rejected batch writes
        /// nothing.
        /// </summary>
        public string InsBEPME_STR(DataSet oDs, string StorehouseId, bool VersionSix, bool VersionSevenB)
        {
            try
            {
                string RuptureArticles = "";
                foreach (DataRow itemRow in oDs.Tables[0].Rows)
                {
                    // Every row is checked before returning, so the message lists all blocking
                    // codes at once. The text "False" is what a boolean False column gives through
                    // ToString.
                    object resultTestManageStock = oScalar("SELECT ManageStock FROM Item WHERE Id='" + SqlEscape(itemRow["code"].ToString().Trim()) + "'");
                    if (resultTestManageStock.ToString() == "False")
                    {
                        RuptureArticles = RuptureArticles + itemRow["code"].ToString().Trim() + "\r\n";
                    }
                }
                // Any item not managed in stock cancels the whole receipt, not just its row.
                if (RuptureArticles != "")
                {
                    return "Les Articles suivants ne sont pas gérés en stock :\r\n\r\n" + RuptureArticles + "\r\nVous ne pouvez pas dévider cette entrée en stock.";
                }

                string TestSeries = "";
                foreach (DataRow itemRow in oDs.Tables[0].Rows)
                {
                    // Only rows that carry a lot number get the serial check. Rows without one
                    // pass straight through.
                    if (itemRow["lot"].ToString().Trim() != "")
                    {
                        object resultTestSeries = oScalar("SELECT TrackingMode FROM Item WHERE Id='" + SqlEscape(itemRow["code"].ToString().Trim()) + "'");
                        string TrackingModeItem = resultTestSeries.ToString();
                        // For TrackingMode "1", a TrackingStockItem row with RealStock of 1 or
                        // more for the same item and number blocks the batch. A null result,
                        // meaning no tracking row, is accepted. Example: serial S1 with RealStock
                        // 1 is reported as already in stock.
                        if (TrackingModeItem == "1") //Series
                        {
                            object resultTestRealStock = oScalar("SELECT RealStock FROM TrackingStockItem WHERE ItemId='" + SqlEscape(itemRow["code"].ToString().Trim()) + "' AND TrackingNumber='" + SqlEscape(itemRow["lot"].ToString().Trim()) + "'");
                            if (resultTestRealStock != null)
                            {
                                double RealStock = double.Parse(resultTestRealStock.ToString());
                                if (RealStock >= 1)
                                {
                                    TestSeries = TestSeries + "Le numéro de série '" + itemRow["lot"].ToString().Trim() + "' de l'article '" + itemRow["code"].ToString().Trim() + "' est déjà en stock.\r\n";
                                }
                            }
                        }
                    }
                }

                if (TestSeries != "")
                {
                    return TestSeries + "Vous ne pouvez pas dévider cette entrée en stock.";
                }


                // The initial values of DocumentNumber, NumberSuffix, GlobalDocumentOrder and
                // NumberPrefix are all replaced below before they are used. Only DocumentType "2"
                // is used as written.
                string IdNewDoc = "";
                string DocumentNumber = "'BE00000010'";
                string NumberPrefix = "BE";
                string NumberSuffix = "'10'";
                string GlobalDocumentOrder = "'118'";
                string DocumentType = "2";
                string resultInsertSql = "";
                NumberPrefix = GetPrefixe("NumberingOptions.PutawayNumberingPrefix", "BE");
                int PadLeftInt = 0;
                // The same counter key is used here for the pad length and again below to read and
                // advance the suffix. Both branches keep the key consistent for the VersionSevenB
                // choice.
                if (VersionSevenB == true)
                {
                    PadLeftInt = GetSuffixePadLength("PutAwayStockDocument¤NextId¤0", 8);
                }
                else
                {
                    PadLeftInt = GetSuffixePadLength("PutAwayStockDocument¤NextId", 8);
                }
                // Each counter is read with AutoIncrement and then passed to NextAutoIncrement
                // under the same key, always in that order. The header's DocumentCounter is
                // advanced with PadLeftInt, whereas the per-line calls below pass 0.
                GlobalDocumentOrder = AutoIncrement("DocumentCounter");
                NextAutoIncrement("DocumentCounter", PadLeftInt);
                if (VersionSevenB == true)
                {
                    NumberSuffix = AutoIncrement("PutAwayStockDocument¤NextId¤0");
                    NextAutoIncrement("PutAwayStockDocument¤NextId¤0", PadLeftInt);
                }
                else
                {
                    NumberSuffix = AutoIncrement("PutAwayStockDocument¤NextId");
                    NextAutoIncrement("PutAwayStockDocument¤NextId", PadLeftInt);
                }
                // Example: prefix "BE", suffix "10" and PadLeftInt 8 give "BE" + "00000010" =
                // "BE00000010". A suffix already longer than PadLeftInt is left as is by PadLeft.
                DocumentNumber = NumberPrefix + NumberSuffix.PadLeft(PadLeftInt, '0');

                // The NameValueCollection copy constructor copies the audit entries, so adding
                // header fields never changes the shared CommonFields.
                NameValueCollection DocumentValues = new NameValueCollection(CommonFields);
                // NEWID() is the SQL Server function that generates a GUID, so the header's Id is
                // created in the database and not known here until it is read back.
                DocumentValues.Add("Id", "NEWID()");
                DocumentValues.Add("DocumentNumber", DocumentNumber);
                DocumentValues.Add("NumberPrefix", NumberPrefix);
                DocumentValues.Add("NumberSuffix", NumberSuffix);
                DocumentValues.Add("DocumentDate", "CURRENT_TIMESTAMP");
                DocumentValues.Add("GlobalDocumentOrder", GlobalDocumentOrder);
                DocumentValues.Add("StorehouseId", StorehouseId);
                DocumentValues.Add("DispatchedByStorehouse", "false");
                DocumentValues.Add("MustGetQuantities", "false");
                DocumentValues.Add("MustBeTransferedToAccounting", "false");
                DocumentValues.Add("DocumentStage", "1");
                DocumentValues.Add("IncludeSoldOutTrackingNumbers", "false");
                if (VersionSevenB == true)
                {
                    // SerialId is added as an empty string only for VersionSevenB. Otherwise the
                    // column is left out of the insert.
                    DocumentValues.Add("SerialId", "");
                }
                DocumentValues.Add("DocumentType", DocumentType);
                DocumentValues.Add("sysEditCounter", "1");
                resultInsertSql = SqlIns("StockDocument", DocumentValues);
                bool success = false;
                // Rows are written only if the header insert reports success. Otherwise "PB" is
                // returned and no line is written.
                success = oNonQuery(resultInsertSql);
                int LineOrder = 100;
                if (success == true)
                {
                    // The Id was generated by NEWID(), so it is read back by the new document
                    // number and the same DocumentType "2" used in the insert.
                    object resultGetDocId = oScalar("SELECT Id FROM StockDocument WHERE DocumentNumber='" + SqlEscape(DocumentNumber) + "' AND DocumentType='2'");
                    IdNewDoc = resultGetDocId.ToString();
                    //Détail de BL
                    foreach (DataRow itemRow in oDs.Tables[0].Rows)
                    {
                        string StockMovementId; // primary key
                        string CurrentLot = "";
                        string GetItemTrackingMode = "0";
                        string Depot = "";
                        string Location = "";
                        // A loc value is used only when dep is also given. Example: dep "" with
                        // loc "A1" gives the method's StorehouseId and no location. dep "D2" with
                        // loc "A1" gives D2 at A1.
                        if (itemRow["dep"].ToString().Trim() != "")
                        {
                            Depot = itemRow["dep"].ToString().Trim();
                            if (itemRow["loc"].ToString().Trim() != "")
                            {
                                Location = itemRow["loc"].ToString().Trim();
                            }
                        }
                        else
                        {
                            Depot = StorehouseId;
                            Location = "";
                        }
                        // TrackingMode is fetched only for rows with a lot. Without one it stays
                        // "0", which sends the row past both tracking-mode branches below.
                        if (itemRow["lot"].ToString().Trim() != "")
                        {
                            CurrentLot = itemRow["lot"].ToString().Trim();
                            object result = oScalar("SELECT TrackingMode FROM Item WHERE Id='" + SqlEscape(itemRow["code"].ToString().Trim()) + "'");
                            GetItemTrackingMode = result.ToString();
                        }
                        // This counter value becomes both the line's StockMovementId and the Id of
                        // the StockMovement inserted at the end of the loop, linking the two.
                        StockMovementId = AutoIncrement("StockMovement¤Id");
                        NextAutoIncrement("StockMovement¤Id", 0);

                        // LineOrder starts at 100 and grows by 100 per row, so lines are numbered
                        // 100, 200, 300 in input order.
                        NameValueCollection DocumentLine = new NameValueCollection(CommonFields);
                        DocumentLine.Add("Id", "NEWID()");
                        DocumentLine.Add("DocumentId", IdNewDoc);
                        DocumentLine.Add("LineType", "2");
                        DocumentLine.Add("LineOrder", LineOrder.ToString());
                        DocumentLine.Add("StockMovementId", StockMovementId);
                        if (CurrentLot != "")
                        {
                            DocumentLine.Add("TrackingNumber", CurrentLot);
                        }
                        DocumentLine.Add("PricesDecimalNumber", "2");
                        DocumentLine.Add("StorehouseId", Depot);
                        if (Location != "")
                        {
                            DocumentLine.Add("Location_LocationId", Location);
                            DocumentLine.Add("Location_MultiLocationMode", "1");
                        }
                        DocumentLine.Add("IsReferencedItem", "True");
                        DocumentLine.Add("Quantity", itemRow["qte"].ToString());
                        DocumentLine.Add("RealQuantity", itemRow["qte"].ToString());
                        //Collect Item values before update
                        DataSet ds = ArticleStock(itemRow["code"].ToString());
                        // Every column returned by ArticleStock for this code is copied onto the
                        // line except Pump, which is kept for the average-cost calculation.
                        // ItemValue is copied as well. Row 0 must exist, and ItemValue is needed
                        // at the next step.
                        for (int i = 0; i < ds.Tables[0].Columns.Count; i++)
                        {
                            if (ds.Tables[0].Columns[i].ColumnName == "ItemValue")
                            {
                                DocumentLine.Add(ds.Tables[0].Columns[i].ColumnName, ds.Tables[0].Rows[0][i].ToString());
                            }
                            else if (ds.Tables[0].Columns[i].ColumnName != "Pump")
                            {
                                DocumentLine.Add(ds.Tables[0].Columns[i].ColumnName, ds.Tables[0].Rows[0][i].ToString());
                            }
                        }

                        string ItemValue = ds.Tables[0].Rows[0]["ItemValue"].ToString();
                        // Line value is quantity times ItemValue. Example: qte 4 at ItemValue 8
                        // gives TotalValue 32.
                        double TotalValue = double.Parse(itemRow["qte"].ToString()) * double.Parse(ItemValue);
                        DocumentLine.Add("TotalValue", TotalValue.ToString());
                        //Insert Document Line
                        resultInsertSql = SqlIns("StockDocumentLine", DocumentLine);
                        oNonQuery(resultInsertSql);
                        //Insert Document Line

                        string DocumentLineId = "";
                        //Get Document Line Id
                        object resultDocumentLineId = oScalar("SELECT Id FROM StockDocumentLine WHERE ItemId='" + SqlEscape(itemRow["code"].ToString()) + "' AND DocumentId='" + SqlEscape(IdNewDoc) + "' AND LineOrder=" + LineOrder);
                        DocumentLineId = resultDocumentLineId.ToString();

                        object resultRealStockB = oScalar("SELECT RealStock FROM Item WHERE Id='" + SqlEscape(itemRow["code"].ToString()) + "'");
                        double ItemRealStock = double.Parse(resultRealStockB.ToString());
                        double UnitValue = double.Parse(ItemValue);
                        double ItemPump = double.Parse(ds.Tables[0].Rows[0]["Pump"].ToString());
                        // Weighted average cost. Example: old stock 10 at Pump 5, receipt of 4 at
                        // 8: (8*4 + 5*10) / 14 = 82 / 14 ≈ 5.857. When the new stock is exactly 0
                        // the division is avoided and the average is 0.
                        double NewRealStock = ItemRealStock + double.Parse(itemRow["qte"].ToString());
                        double CalculPump;
                        if (NewRealStock == 0)
                            CalculPump = 0;
                        else
                        {
                            CalculPump = (UnitValue * double.Parse(itemRow["qte"].ToString()) + ItemPump * ItemRealStock) / NewRealStock;
                        }
                        ItemRealStock = ItemRealStock + double.Parse(itemRow["qte"].ToString());
                        // The decimal comma is replaced with a dot so that a value formatted under
                        // a comma-decimal culture stays a valid SQL number.
                        oNonQuery("UPDATE Item SET RealStock='" + ItemRealStock.ToString().Replace(',', '.') + "' WHERE Id='" + SqlEscape(itemRow["code"].ToString()) + "'");
                        // The depot's StockItem row gets the quantity added to both real and
                        // virtual stock. HasLocationDispatch is also set when a location was
                        // chosen.
                        if (Location != "")
                        {
                            oNonQuery("UPDATE StockItem SET RealStock=RealStock + " + SqlNumber(itemRow["qte"]) + ", VirtualStock=VirtualStock + " + SqlNumber(itemRow["qte"]) + ", HasLocationDispatch='true' WHERE ItemId='" + SqlEscape(itemRow["code"].ToString()) + "' AND StorehouseId='" + SqlEscape(Depot) + "'");
                        }
                        else
                        {
                            oNonQuery("UPDATE StockItem SET RealStock=RealStock + " + SqlNumber(itemRow["qte"]) + ", VirtualStock=VirtualStock + " + SqlNumber(itemRow["qte"]) + " WHERE ItemId='" + SqlEscape(itemRow["code"].ToString()) + "' AND StorehouseId='" + SqlEscape(Depot) + "'");
                        }
                        oNonQuery("UPDATE Item SET VirtualStock=VirtualStock + " + SqlNumber(itemRow["qte"]) + " WHERE Id='" + SqlEscape(itemRow["code"].ToString()) + "'");

                        // Read after the StockItem update, so the depot stock already includes
                        // this receipt. It is stored on the movement as RealStock.
                        object resultRealStockC = oScalar("SELECT RealStock FROM StockItem WHERE ItemId='" + SqlEscape(itemRow["code"].ToString()) + "' AND StorehouseId='" + SqlEscape(Depot) + "'");
                        double RealStockC = double.Parse(resultRealStockC.ToString());
                        double StockValue = ItemRealStock * CalculPump;
                        // Each row takes a fresh DocumentCounter value for its movement's
                        // DocumentOrder. The header has already been inserted with the earlier
                        // value.
                        GlobalDocumentOrder = AutoIncrement("DocumentCounter");
                        NextAutoIncrement("DocumentCounter", 0);
                        // Rows with a lot keep per-number stock in TrackingStockItem, valued at
                        // the item's CostPrice. LocationFilter adds the location to every lookup
                        // and update when one is set.
                        if (CurrentLot != "")
                        {
                            // Check if item present in trackingstockItem and get Tracking Unit cost
                            object resultGetCostPrice = oScalar("SELECT CostPrice FROM Item WHERE Id='" + SqlEscape(itemRow["code"].ToString()) + "'");
                            string UnitCost = resultGetCostPrice.ToString();
                            string LocationFilter = "";
                            if (Location != "")
                            {
                                LocationFilter = " AND LocationId='" + SqlEscape(Location) + "'";
                            }
                            // For TrackingMode "1" a new tracking row is always inserted. Serials
                            // already in stock were rejected before any write. Other modes add to
                            // an existing row for the same item, number, depot and location, or
                            // insert one.
                            if (GetItemTrackingMode == "1")
                            {
                                NameValueCollection TrackingStockItem = new NameValueCollection(CommonFields);
                                TrackingStockItem.Add("ItemId", itemRow["code"].ToString());
                                TrackingStockItem.Add("StorehouseId", Depot);
                                TrackingStockItem.Add("RealStock", itemRow["qte"].ToString());
                                TrackingStockItem.Add("TrackingNumber", CurrentLot);
                                TrackingStockItem.Add("UnitValue", UnitCost);
                                TrackingStockItem.Add("StockValue", "0");
                                // The LocationId column is sent only when VersionSix is set. It is
                                // an empty string when the row has no location.
                                if (VersionSix == true)
                                {
                                    if (Location == "")
                                    {
                                        TrackingStockItem.Add("LocationId", "");
                                    }
                                    else
                                    {
                                        TrackingStockItem.Add("LocationId", Location);
                                    }
                                }
                                //Insert Tracking Stock Item
                                resultInsertSql = SqlIns("TrackingStockItem", TrackingStockItem);
                                oNonQuery(resultInsertSql);
                                //Insert Tracking Stock Item
                            }
                            else
                            {
                                object resultTestTrackingStockItem = oScalar("SELECT ItemId FROM TrackingStockItem WHERE ItemId='" + SqlEscape(itemRow["code"].ToString()) + "' AND TrackingNumber='" + SqlEscape(CurrentLot) + "' AND StorehouseId='" + SqlEscape(Depot) + "'" + LocationFilter);
                                if (resultTestTrackingStockItem != null)
                                {
                                    // Just Update
                                    oNonQuery("UPDATE TrackingStockItem SET RealStock=RealStock + " + SqlNumber(itemRow["qte"]) + " WHERE ItemId='" + SqlEscape(itemRow["code"].ToString()) + "' AND TrackingNumber='" + SqlEscape(CurrentLot) + "' AND StorehouseId='" + SqlEscape(Depot) + "'" + LocationFilter);
                                }
                                else
                                {
                                    NameValueCollection TrackingStockItem = new NameValueCollection(CommonFields);
                                    TrackingStockItem.Add("ItemId", itemRow["code"].ToString());
                                    TrackingStockItem.Add("StorehouseId", Depot);
                                    TrackingStockItem.Add("RealStock", itemRow["qte"].ToString());
                                    TrackingStockItem.Add("TrackingNumber", CurrentLot);
                                    TrackingStockItem.Add("UnitValue", UnitCost);
                                    TrackingStockItem.Add("StockValue", "0");
                                    if (VersionSix == true)
                                    {
                                        if (Location == "")
                                        {
                                            TrackingStockItem.Add("LocationId", "");
                                        }
                                        else
                                        {
                                            TrackingStockItem.Add("LocationId", Location);
                                        }
                                    }

                                    //Insert Tracking Stock Item  
                                    resultInsertSql = SqlIns("TrackingStockItem", TrackingStockItem);
                                    oNonQuery(resultInsertSql);
                                    //Insert Tracking Stock Item
                                }
                            }
                            // Inserted rows carry StockValue "0". This statement then sets
                            // StockValue to RealStock*UnitValue in the database for both inserted
                            // and updated rows.
                            oNonQuery("UPDATE TrackingStockItem SET StockValue = RealStock*UnitValue WHERE ItemId='" + SqlEscape(itemRow["code"].ToString()) + "' AND TrackingNumber='" + SqlEscape(CurrentLot) + "' AND StorehouseId='" + SqlEscape(Depot) + "'" + LocationFilter);
                        }
                        else  if (Location != "")
                        {
                            object resultGetCostPrice = oScalar("SELECT CostPrice FROM Item WHERE Id='" + SqlEscape(itemRow["code"].ToString()) + "'");
                            string UnitCost = resultGetCostPrice.ToString();
                            // Check if item present in trackingstockItem
                            object resultTestTrackingStockItem = oScalar("SELECT ItemId FROM TrackingStockItem WHERE ItemId='" + SqlEscape(itemRow["code"].ToString()) + "' AND StorehouseId='" + SqlEscape(Depot) + "' AND LocationId='" + SqlEscape(Location) + "'");
                            if (resultTestTrackingStockItem != null)
                            {
                                // Just Update
                                oNonQuery("UPDATE TrackingStockItem SET RealStock=RealStock + " + SqlNumber(itemRow["qte"]) + " WHERE ItemId='" + SqlEscape(itemRow["code"].ToString()) + "' AND StorehouseId='" + SqlEscape(Depot) + "' AND LocationId='" + SqlEscape(Location) + "'");
                            }
                            else
                            {
                                NameValueCollection TrackingStockItem = new NameValueCollection(CommonFields);
                                TrackingStockItem.Add("ItemId", itemRow["code"].ToString());
                                TrackingStockItem.Add("StorehouseId", Depot);
                                TrackingStockItem.Add("RealStock", itemRow["qte"].ToString());
                                TrackingStockItem.Add("TrackingNumber", CurrentLot);
                                TrackingStockItem.Add("UnitValue", UnitCost);
                                TrackingStockItem.Add("StockValue", "0");
                                if (VersionSix == true)
                                {
                                    TrackingStockItem.Add("LocationId", Location);
                                }
                                //Insert Tracking Stock Item
                                resultInsertSql = SqlIns("TrackingStockItem", TrackingStockItem);
                                oNonQuery(resultInsertSql);
                                //Insert Tracking Stock Item
                            }
                        }

                        // define TrackingRealStock (if Series)
                        string TrackingRealStock = "0";
                        // For mode "2" with a lot, the tracking total is read after the update
                        // above, so it includes this quantity. For mode "1" it is the received
                        // quantity. Otherwise it stays "0".
                        if (CurrentLot != "" && GetItemTrackingMode == "2")
                        {
                            object resultRealStockTracking = oScalar("SELECT RealStock FROM TrackingStockItem WHERE ItemId='" + SqlEscape(itemRow["code"].ToString()) + "' AND TrackingNumber='" + SqlEscape(CurrentLot) + "' AND StorehouseId='" + SqlEscape(Depot) + "'");
                            TrackingRealStock = resultRealStockTracking.ToString();
                        }
                        else if (GetItemTrackingMode == "1")
                        {
                            TrackingRealStock = itemRow["qte"].ToString(); ;
                        }
                        // Insert StockMovement
                        NameValueCollection DocumentMove = new NameValueCollection(CommonFields);
                        DocumentMove.Add("Id", StockMovementId);
                        DocumentMove.Add("ItemId", itemRow["code"].ToString());
                        DocumentMove.Add("DocumentId", IdNewDoc);
                        DocumentMove.Add("DocumentLineId", DocumentLineId);
                        DocumentMove.Add("StorehouseId", Depot);
                        if (VersionSix == true)
                        {
                            if (Location != "")
                            {
                                DocumentMove.Add("LocationId", Location);
                            }
                            else
                            {
                                DocumentMove.Add("LocationId", "");
                            }
                        }
                        // The date is written as day-first text with the time zeroed, unlike the
                        // header, which uses CURRENT_TIMESTAMP.
                        DocumentMove.Add("DocumentDate", DateTime.Now.ToString("dd/MM/yyyy 00:00:00"));
                        DocumentMove.Add("DocumentOrder", GlobalDocumentOrder);
                        DocumentMove.Add("DocumentNumber", DocumentNumber);
                        DocumentMove.Add("DocumentType", "0");
                        DocumentMove.Add("DocumentSubType", "2");
                        DocumentMove.Add("Quantity", itemRow["qte"].ToString());
                        DocumentMove.Add("UnitCost", UnitValue.ToString());
                        DocumentMove.Add("Cost", TotalValue.ToString());
                        // Running stock value for this item and depot, taken from the movement
                        // with the highest Id. Example: a previous StockValue of 100 plus 4 at 8
                        // gives 132. With no earlier movement it is 32.
                        object resultValueStock = oScalar("SELECT TOP 1 StockValue FROM StockMovement WHERE ItemId='" + SqlEscape(itemRow["code"].ToString()) + "' AND StorehouseId='" + SqlEscape(Depot) + "' ORDER BY Id DESC");
                        if (resultValueStock == null)
                        {
                            StockValue = UnitValue * double.Parse(itemRow["qte"].ToString());
                        }
                        else
                        {
                            StockValue = double.Parse(resultValueStock.ToString()) + UnitValue * double.Parse(itemRow["qte"].ToString());
                        }
                        DocumentMove.Add("Pump", CalculPump.ToString());
                        DocumentMove.Add("RealStock", RealStockC.ToString());
                        DocumentMove.Add("StockValue", StockValue.ToString()); //ok
                        DocumentMove.Add("MovementType", "0");
                        // The tracking fields are sent only for rows with a lot. TrackingPump and
                        // TrackingStockValue are always written as 0.
                        if (CurrentLot != "")
                        {
                            DocumentMove.Add("TrackingNumber", CurrentLot);
                            DocumentMove.Add("TrackingRealStock", TrackingRealStock);
                            DocumentMove.Add("TrackingPump", "0");
                            DocumentMove.Add("TrackingStockValue", "0");
                        }
                        //You can not delete these values : they are used by the insert.
                        // Insert Stock Movement
                        resultInsertSql = SqlIns("StockMovement", DocumentMove);
                        oNonQuery(resultInsertSql);
                        // Insert Stock Movement
                        LineOrder = LineOrder + 100;
                    }
                }
                else
                {
                    // Reached only when the header insert did not succeed, before any line was
                    // written.
                    return "PB";
                }
                // Reached after every row has been processed. The individual line, stock and
                // movement statements are not checked for success.
                return "OK";
            }
            catch (Exception ex)
            {
                // Any exception in validation or insertion is passed to Log under "InsBE" and
                // reported to the caller only as "PB". Rows written before the exception are not
                // removed by this method.
                Log("InsBE", ex);
                return "PB";
            }
        }
    }
}
