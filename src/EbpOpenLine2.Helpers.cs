/*
 * Holds helpers for a partial class that writes into a business database through oScalar,
 * oDataSet, oNonQuery, SqlIns and SqlUpd. CheckModelesImport registers two import-mapping settings
 * when they are missing, serialized to XML through CreateSerializedEntity and FillMappingLines.
 * GetTVARates and GetTVARatesBL total a document's lines per VAT rate, using GetTabIndex to find a
 * slot in six parallel arrays, then update the document header. Other members look up tracking
 * modes, check third-party addresses, manage padded auto-increment counters, and do small price
 * and VAT arithmetic. The counter helpers open their own connection through Connect but pass the
 * shared Transaction, and must call Release when done.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Xml;
using System.Data;
using System.IO;
using System.Collections.Specialized;
using System.Xml.Serialization;

namespace GalleDor
{
    internal partial class EbpOpenLine2
    {
        /// <summary>
        /// Checks for each of two named import settings and inserts the ones that are missing, so
        /// repeated calls do not create duplicates. Returns one status line per setting, each
        /// ending in CRLF, saying whether it was created or already existed.
        /// </summary>
        public string CheckModelesImport()
        {
            string strResult = "";
            // oScalar gives null when no row matches the name, and that null is the only case that
            // leads to an insert.
            object obj = oScalar("SELECT name FROM EbpSysGenericImportSettings WHERE name='VELRENIA_ModeleEntreesStock'");
            if (obj == null)
            {
                // The key is the destination property and the value is the source column name in
                // the imported file. An empty value still produces a mapping line, one with no
                // source column. NameValueCollection keeps insertion order, so the mapping lines
                // come out in this order.
                NameValueCollection ImportFields=new NameValueCollection();
                ImportFields.Add("DocumentNumber", "DocumentNumber");
                ImportFields.Add("DocumentDate", "DocumentDate");
                ImportFields.Add("StorehouseId", "StorehouseId");
                ImportFields.Add("Notes", "");
                ImportFields.Add("ItemId", "ItemId");
                ImportFields.Add("Description", "");
                ImportFields.Add("Quantity", "Quantity");
                ImportFields.Add("TrackingNumber", "TrackingNumber");
                ImportFields.Add("LimitDate", "");
                ImportFields.Add("TrackingNumberQuantity", "TrackingNumberQuantity");
                ImportFields.Add("UnitValue", "");
                ImportFields.Add("TotalValue", "");
                // The copy constructor copies the entries of CommonFields into a new collection,
                // so the Add calls below leave the shared CommonFields unchanged.
                NameValueCollection nvc = new NameValueCollection(CommonFields);
                nvc.Add("name", "VELRENIA_ModeleEntreesStock");
                nvc.Add("categoryId", "a97ef491-ad5d-4558-8976-ca40a0c42d27");
                nvc.Add("export", "0");
                nvc.Add("formatId", "04C5697F-B974-4170-8A03-20D295C9487C");
                nvc.Add("serializedEntity", CreateSerializedEntity(ImportFields));
                // SqlIns turns the collection's keys and values into an INSERT against the
                // settings table, which oNonQuery then runs.
                string strSQL = SqlIns("EbpSysGenericImportSettings", nvc);
                oNonQuery(strSQL);
                strResult += "Modèle d'import des Entrées en Stock créé.\r\n";
            }
            else
            {
                strResult += "Modèle d'import des Entrées en Stock déjà existant.\r\n";
            }
            // Same check-then-insert pattern as the first setting. It runs whatever the outcome
            // above, so both messages always appear in the result.
            obj = oScalar("SELECT name FROM EbpSysGenericImportSettings WHERE name='VELRENIA_ModeleImportArticles'");
            if (obj == null)
            {
                // Only Id and BarCode are bound to source columns. Every other property gets a
                // mapping line with an empty source column.
                NameValueCollection ImportFields = new NameValueCollection();
                ImportFields.Add("Id", "Id");
                ImportFields.Add("Caption", "");
                ImportFields.Add("FamilyId", "");
                ImportFields.Add("FamilyCaption", "");
                ImportFields.Add("SubFamilyId", "");
                ImportFields.Add("SubFamilyCaption", "");
                ImportFields.Add("PurchasePrice", "");
                ImportFields.Add("ChargeRate", "");
                ImportFields.Add("ChargeAmount", "");
                ImportFields.Add("CostPrice", "");
                ImportFields.Add("InterestRate", "");
                ImportFields.Add("InterestAmount", "");
                ImportFields.Add("BrandRate", "");
                ImportFields.Add("SalePriceVatExcluded", "");
                ImportFields.Add("VatRateValue", "");
                ImportFields.Add("VatId", "");
                ImportFields.Add("SalePriceVatIncluded", "");
                ImportFields.Add("IsFixedPrice", "");
                ImportFields.Add("PricesDecimalNumber", "");
                ImportFields.Add("Descom", "");
                ImportFields.Add("BarCode", "BarCode");
                ImportFields.Add("Type", "");
                ImportFields.Add("LocationId", "");
                ImportFields.Add("SupplierId", "");
                ImportFields.Add("SupplierItemReference", "");
                ImportFields.Add("SupplierName", "");
                ImportFields.Add("EcotaxId", "");
                ImportFields.Add("EcotaxAmountVatIncluded", "");
                ImportFields.Add("EcotaxCaption", "");
                ImportFields.Add("ManageStock", "");
                ImportFields.Add("TrackingMode", "");
                ImportFields.Add("Weight", "");
                ImportFields.Add("NetWeight", "");
                ImportFields.Add("WeightUnitId", "");
                ImportFields.Add("WeightUnitCaption", "");
                ImportFields.Add("NumberOfItemByPackage", "");
                ImportFields.Add("Image", "");
                ImportFields.Add("DefaultQuantity", "");
                ImportFields.Add("UnitId", "");
                ImportFields.Add("UnitCaption", "");
                ImportFields.Add("Volume", "");
                ImportFields.Add("VolumeUnitId", "");
                ImportFields.Add("VolumeUnitCaption", "");
                ImportFields.Add("PurchaseUnitId", "");
                ImportFields.Add("PurchaseUnitCaption", "");
                ImportFields.Add("SalePurchaseConversionRate", "");
                ImportFields.Add("Width", "");
                ImportFields.Add("Height", "");
                ImportFields.Add("Length", "");
                ImportFields.Add("DimensionUnitId", "");
                ImportFields.Add("DimensionUnitCaption", "");
                ImportFields.Add("NotesClear", "");
                ImportFields.Add("RtfDescription", "");
                ImportFields.Add("ActiveState", "");
                ImportFields.Add("NonInvoiceableType", "");
                ImportFields.Add("NotPrintable", "");
                ImportFields.Add("NotIncluded", "");
                ImportFields.Add("AllowNegativeStock", "");
                ImportFields.Add("ReplacementItemId", "");
                ImportFields.Add("IntrastatNc8NomenclatureId", "");
                ImportFields.Add("LocalSaleAccountingAccount", "");
                ImportFields.Add("LocalPurchaseAccountingAccount", "");
                ImportFields.Add("IntracommunitySaleAccountingAccount", "");
                ImportFields.Add("IntracommunityPurchaseAccountingAccount", "");
                ImportFields.Add("ImportExportSaleAccountingAccount", "");
                ImportFields.Add("ImportExportPurchaseAccountingAccount", "");
                ImportFields.Add("NotIncludedInVatSaleAccountingAccount", "");
                ImportFields.Add("NotIncludedInVatPurchaseAccountingAccount", "");
                ImportFields.Add("StockDestination", "");
                ImportFields.Add("StockVariationAccount", "");
                ImportFields.Add("CurrentStockAccount", "");
                ImportFields.Add("StockToOrderThreshold", "");
                ImportFields.Add("MinStock", "");
                ImportFields.Add("MaxStock", "");
                ImportFields.Add("Group1Id", "");
                ImportFields.Add("Group1Caption", "");
                ImportFields.Add("Group2Id", "");
                ImportFields.Add("Group2Caption", "");
                ImportFields.Add("IsHumanServicesIncludedInAttestation", "");
                ImportFields.Add("MainIntervenerId", "");
                ImportFields.Add("InterventionDurationEqualsQuantity", "");
                ImportFields.Add("IsManagedByCountermark", "");
                ImportFields.Add("IsCountermarkForced", "");
                ImportFields.Add("LoadFamilyInfos", "");
                ImportFields.Add("LimitDateMode", "");
                ImportFields.Add("LimitDateSafetyDelay", "");
                ImportFields.Add("LimitDateSafetyDelayMode", "");
                ImportFields.Add("DefaultLifeTime", "");
                ImportFields.Add("PrintComponentDetail", "");
                ImportFields.Add("AllowComponentsModification", "");
                ImportFields.Add("UseComponentVat", "");
                ImportFields.Add("ApplyPriceListOnComponents", "");
                ImportFields.Add("ComponentCalculationType", "");
                ImportFields.Add("ComponentItemId", "");
                ImportFields.Add("ComponentQuantity", "");
                ImportFields.Add("ComponentDistributionPercentage", "");
                ImportFields.Add("ComponentNotIncluded", "");
                NameValueCollection nvc = new NameValueCollection(CommonFields);
                nvc.Add("name", "VELRENIA_ModeleImportArticles");
                nvc.Add("categoryId", "81cf1254-9c21-42ed-9190-14079670baa9");
                nvc.Add("export", "0");
                nvc.Add("formatId", "04C5697F-B974-4170-8A03-20D295C9487C");
                nvc.Add("serializedEntity", CreateSerializedEntity(ImportFields));
                string strSQL = SqlIns("EbpSysGenericImportSettings", nvc);
                oNonQuery(strSQL);
                strResult += "Modèle d'import des CAB Articles créé.\r\n";
            }
            else
            {
                strResult += "Modèle d'import des CAB Articles déjà existant.\r\n";
            }
            return strResult;
        }

        private string CreateSerializedEntity(NameValueCollection ImportFields)
        {
            // Builds a local timestamp in the form yyyy-MM-ddTHH:mm:ss, for example 2-digit month
            // and day giving "...-03-07T14:05:09". DateTime.Now is read several times, so the
            // parts can straddle a tick.
            string strNow = System.DateTime.Now.Year.ToString() + "-" + System.DateTime.Now.Month.ToString().PadLeft(2, '0') + "-" + System.DateTime.Now.Day.ToString().PadLeft(2, '0') + "T" + System.DateTime.Now.ToString("HH:mm:ss");
            List<MappingLineEntity> lmlentity = FillMappingLines(ImportFields);
            StructuredImportEntity siEntity = new StructuredImportEntity
            {
                EntityGuid = "d88065bf-1464-45bb-9781-04d19fbcf090",
                FileEncoding = "Windows-1252",
                FileFormat = "0",
                StandardSeparator = ";",
                Separator = ";",
                StandardRecordSeparator = Environment.NewLine,
                RecordSeparator = Environment.NewLine,
                StartLine = "1",
                FirstRecordAsHeader = "True",
                StandardDelimiter = "_",
                Delimiter = "",
                Markers = "",
                DateFormat = "dd/MM/yyyy",
                CreatedDate = strNow,
                CreatedUser = "",
                ModifiedDate = strNow,
                ModifiedUser = "",
                MappingLines = lmlentity
            };
            // An empty prefix mapped to an empty namespace stops XmlSerializer from writing the
            // default xsi and xsd namespace declarations on the root element.
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(StructuredImportEntity));
            XmlWriterSettings settings = new XmlWriterSettings();
            // Entitize writes newline characters as character references, so the CRLF held in
            // RecordSeparator and StandardRecordSeparator is kept as written when the XML is read
            // back.
            settings.NewLineHandling = NewLineHandling.Entitize;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // An XmlWriter that writes into a StringBuilder declares encoding="utf-16" in the XML
            // declaration, because the target is a .NET string.
            XmlWriter xmlWriter = XmlWriter.Create(sb, settings);
            xmlSerializer.Serialize(xmlWriter, siEntity, ns);
            string strUTF8 = sb.ToString();
            // Relabels the declaration as utf-8. The returned value is still a .NET string, and
            // the Replace also acts on any other occurrence of "utf-16" in the text.
            strUTF8 = strUTF8.Replace("utf-16", "utf-8");
            return strUTF8;
        }

        /// <summary>
        /// Turns each key of ImportFields into a mapping line that is enabled and stamped with the
        /// current time. The key becomes DestinationProperty and its value becomes SourceColumn.
        /// </summary>
        private List<MappingLineEntity> FillMappingLines(NameValueCollection ImportFields)
        {
            string strNow = System.DateTime.Now.Year.ToString() + "-" + System.DateTime.Now.Month.ToString().PadLeft(2, '0') + "-" + System.DateTime.Now.Day.ToString().PadLeft(2, '0') + "T" + System.DateTime.Now.ToString("HH:mm:ss");
            List<MappingLineEntity> mlentity = new List<MappingLineEntity>();
            // Enumerating a NameValueCollection yields its keys. If a key had been added twice,
            // the indexer would return both values joined by a comma.
            foreach (string iField in ImportFields)
            {
                mlentity.Add(new MappingLineEntity()
                {
                    DestinationProperty = iField,
                    SourceColumn = ImportFields[iField],
                    Enabled = "True",
                    CreatedDate = strNow,
                    CreatedUser = "",
                    ModifiedDate = strNow,
                    ModifiedUser = "",
                });
            }
            return mlentity;
        }

        /// <summary>
        /// Returns the index of the first element equal to Value. If there is none, it returns the
        /// first null slot, ready for a new entry. If there is no match and no null slot either, it
        /// stays 0. For example, with Tab = {"A","B",null,...} and Value "C", the result is 2; with
        /// Value "B", the result is 1.
        /// </summary>
        public int GetTabIndex(string[] Tab, string Value)
        {
            bool bFind=false;
            int iResult=0;
            for (int i = 0; i < Tab.Length; i++)
            {
                if (Tab[i] == Value)
                {
                    bFind = true;
                    iResult = i;
                    break;
                }
            }
            if (!bFind)
            {
                // This fallback search runs only when Value was not found. Because a null entry is
                // never equal to a non-null Value, the slots fill from the front.
                for (int i = 0; i < Tab.Length; i++)
                {
                    if (Tab[i] == null)
                    {
                        iResult = i;
                        break;
                    }
                }
            }

            return iResult;
        }

        /// <summary>
        /// Resolves an item's VAT rate in two steps, item to VatId and then VatId to Rate, and
        /// returns the rate as text. Both rows must exist, because each scalar result is converted
        /// with ToString directly.
        /// </summary>
        public string GetItemTvaRate(string ItemId)
        {
            object Result = oScalar("SELECT VatId FROM Item WHERE Id='" + SqlEscape(ItemId) + "'");
            string VatId = Result.ToString();
            Result = oScalar("SELECT Rate FROM Vat WHERE Id='" + SqlEscape(VatId) + "'");
            string Rate = Result.ToString();
            return Rate;
        }
 
        /// <summary>
        /// Totals a purchase document's lines per VAT code and writes the per-rate breakdown and
        /// the overall amounts onto the PurchaseDocument row identified by DocumentId.
        /// oDs.Tables[0] must have a "code" column holding item Ids and a "qte" column holding
        /// quantities. Each item must exist, because Rows[0] is read without a check.
        /// </summary>
        public void GetTVARates(DataSet oDs, string DocumentId, bool EcoTaxTTC, double EcotaxVatAmount, double EcotaxAmountVatIncluded)
        {
            // These are parallel arrays with up to six distinct VAT codes. Slot i of every array
            // describes the code stored in TvaTab[i].
            string[] TvaTab = new string[6];
            double[] RateTab = new double[6];
            double[] SubTotalTab = new double[6];
            double[] VatAmountTab = new double[6];
            double[] TotalTab = new double[6];
            double[] EcotaxAmountVatExcludedTab = new double[6];
            double[] EcotaxAmountVatIncludedTab = new double[6];
            double[] EcotaxVatAmountTab = new double[6];
            double TotalVatAmount = 0;
            double TotalVatAmountWithoutTVA = 0;
            double TotalVatIncluded = 0;

            foreach (DataRow dr in oDs.Tables[0].Rows)
            {
                DataSet ItemDs = oDataSet("SELECT VatId, VatAmount, CostPrice, EcotaxId FROM Item WHERE Id='" + SqlEscape(dr["code"].ToString().Trim()) + "'");
                // The slot is looked up before TvaTab is written at the end of the iteration. That
                // way a new code takes the first null slot, and a code already seen reuses its
                // slot.
                int itab = GetTabIndex(TvaTab, ItemDs.Tables[0].Rows[0]["VatId"].ToString());
                object Result_Rate = oScalar("SELECT Rate FROM Vat WHERE Id='" + SqlEscape(ItemDs.Tables[0].Rows[0]["VatId"].ToString()) + "'");
                string Rate = Result_Rate.ToString();
                // The VAT per unit is worked out here from the cost price, not taken from the
                // item. For example, rate 20 and CostPrice 50 give 20 * (50 / 100) = 10.
                double VatAmount = (double.Parse(Rate) * (double.Parse(ItemDs.Tables[0].Rows[0]["CostPrice"].ToString()) / 100));
                // Writes the computed VAT back into the in-memory row only, so the sums below read
                // this value instead of the one stored on the item. Nothing is saved to the Item
                // table.
                ItemDs.Tables[0].Rows[0]["VatAmount"] = VatAmount.ToString();
                if (ItemDs.Tables[0].Rows[0]["EcotaxId"].ToString() != "")
                {
                    // The column is read as AmountVatInclued, exactly as the query names it.
                    object Result_EcotaxAmoutVatIncluded = oScalar("SELECT AmountVatInclued FROM Ecotax WHERE Id='" + SqlEscape(ItemDs.Tables[0].Rows[0]["EcotaxId"].ToString()) + "'");
                    double EcotaxAmoutVatIncluded = double.Parse(Result_EcotaxAmoutVatIncluded.ToString());
                    // Splits a VAT-inclusive ecotax into its VAT part and net part. For example,
                    // 1.20 at rate 20 gives VAT 20 * 1.20 / 120 = 0.20 and a net of 1.00. Each
                    // part is then multiplied by the line quantity.
                    double UnitEcotaxVatAmount = (double.Parse(Rate) * EcotaxAmoutVatIncluded) / (100 + double.Parse(Rate));
                    double UnitEcotaxAmountVatExcluded = EcotaxAmoutVatIncluded - UnitEcotaxVatAmount;
                    EcotaxAmountVatExcludedTab[itab] = EcotaxAmountVatExcludedTab[itab] + (UnitEcotaxAmountVatExcluded * double.Parse(dr["qte"].ToString().Trim()));
                    EcotaxAmountVatIncludedTab[itab] = EcotaxAmountVatIncludedTab[itab] + (EcotaxAmoutVatIncluded * double.Parse(dr["qte"].ToString().Trim()));
                    EcotaxVatAmountTab[itab] = EcotaxVatAmountTab[itab] + (UnitEcotaxVatAmount * double.Parse(dr["qte"].ToString().Trim()));
                }
                else
                {
                    EcotaxAmountVatExcludedTab[itab] = EcotaxAmountVatExcludedTab[itab] + 0;
                    EcotaxAmountVatIncludedTab[itab] = EcotaxAmountVatIncludedTab[itab] + 0;
                    EcotaxVatAmountTab[itab] = EcotaxVatAmountTab[itab] + 0;
                }

                // Records the code and rate in the slot, so later lines with the same VatId find
                // the slot through GetTabIndex.
                TvaTab[itab] = ItemDs.Tables[0].Rows[0]["VatId"].ToString();
                RateTab[itab] = double.Parse(Rate);
                // The VAT-exclusive subtotal is CostPrice times quantity, and the total adds the
                // per-unit VAT before multiplying. For example, cost 50, VAT 10 and qte 3 give a
                // subtotal of 150 and a total of 180.
                SubTotalTab[itab] = SubTotalTab[itab] + (double.Parse(ItemDs.Tables[0].Rows[0]["CostPrice"].ToString()) * double.Parse(dr["qte"].ToString().Trim()));
                VatAmountTab[itab] = VatAmountTab[itab] + (double.Parse(ItemDs.Tables[0].Rows[0]["VatAmount"].ToString()) * double.Parse(dr["qte"].ToString().Trim()));
                TotalTab[itab] = TotalTab[itab] + ((double.Parse(ItemDs.Tables[0].Rows[0]["CostPrice"].ToString()) + double.Parse(ItemDs.Tables[0].Rows[0]["VatAmount"].ToString())) * double.Parse(dr["qte"].ToString().Trim()));
                // TotalVatAmountWithoutTVA and TotalVatAmount build up the same value. They only
                // differ when EcoTaxTTC adds ecotax VAT to TotalVatAmount.
                TotalVatAmountWithoutTVA = TotalVatAmountWithoutTVA + (double.Parse(ItemDs.Tables[0].Rows[0]["VatAmount"].ToString()) * double.Parse(dr["qte"].ToString().Trim()));
                TotalVatAmount = TotalVatAmount + (double.Parse(ItemDs.Tables[0].Rows[0]["VatAmount"].ToString()) * double.Parse(dr["qte"].ToString().Trim()));
                TotalVatIncluded = TotalVatIncluded + ((double.Parse(ItemDs.Tables[0].Rows[0]["CostPrice"].ToString()) + double.Parse(ItemDs.Tables[0].Rows[0]["VatAmount"].ToString())) * double.Parse(dr["qte"].ToString().Trim()));
            }
            NameValueCollection FieldsDocument = new NameValueCollection();
            // Emits one group of columns for each filled slot. The slot index becomes part of the
            // column name, for example DetailVatAmount0_DetailVatId and then DetailVatAmount1_...
            // for the second code met.
            for (int iTVA = 0; iTVA < 6; iTVA++)
            {
                // A slot is skipped when it was never used (null) or when it holds an empty VatId.
                if (TvaTab[iTVA] != "" && TvaTab[iTVA] != null)
                {
                    FieldsDocument.Add("DetailVatAmount" + iTVA.ToString() + "_DetailVatId", TvaTab[iTVA]);
                    FieldsDocument.Add("DetailVatAmount" + iTVA.ToString() + "_DetailVatRate", RateTab[iTVA].ToString());
                    FieldsDocument.Add("DetailVatAmount" + iTVA.ToString() + "_DetailAmountVatExcluded", SubTotalTab[iTVA].ToString());
                    FieldsDocument.Add("DetailVatAmount" + iTVA.ToString() + "_DetailVatAmount", VatAmountTab[iTVA].ToString());
                    FieldsDocument.Add("DetailVatAmount" + iTVA.ToString() + "_DetailAmountVatIncluded", TotalTab[iTVA].ToString());
                    // The same per-rate VAT sum is written to the three VAT-amount variants, with
                    // no deposit or debit adjustment.
                    FieldsDocument.Add("DetailVatAmount" + iTVA.ToString() + "_DetailVatAmountWithoutDepositAmount", VatAmountTab[iTVA].ToString());
                    FieldsDocument.Add("DetailVatAmount" + iTVA.ToString() + "_VatAmountOnDebit", VatAmountTab[iTVA].ToString());
                    FieldsDocument.Add("DetailVatAmount" + iTVA.ToString() + "_VatAmountOnDebitWithoutDeposit", VatAmountTab[iTVA].ToString());
                    FieldsDocument.Add("DetailVatAmount" + iTVA.ToString() + "_EcotaxAmountVatExcluded", EcotaxAmountVatExcludedTab[iTVA].ToString());
                    FieldsDocument.Add("DetailVatAmount" + iTVA.ToString() + "_EcotaxAmountVatIncluded", EcotaxAmountVatIncludedTab[iTVA].ToString());
                    FieldsDocument.Add("DetailVatAmount" + iTVA.ToString() + "_EcotaxVatAmount", EcotaxVatAmountTab[iTVA].ToString());
                }
            }
            FieldsDocument.Add("VatAmountWithoutEcotax", TotalVatAmountWithoutTVA.ToString());
            // With EcoTaxTTC, the ecotax VAT and ecotax inclusive amount supplied by the caller
            // are added to the document totals. Otherwise the document totals cover only the item
            // lines.
            if (EcoTaxTTC)
            {
                FieldsDocument.Add("VatAmount", (TotalVatAmount + EcotaxVatAmount).ToString());
                FieldsDocument.Add("AmountVatIncluded", (TotalVatIncluded + EcotaxAmountVatIncluded).ToString());
                FieldsDocument.Add("TotalDueAmount", (TotalVatIncluded + EcotaxAmountVatIncluded).ToString());
            }
            else
            {
                FieldsDocument.Add("VatAmount", TotalVatAmount.ToString());
                FieldsDocument.Add("AmountVatIncluded", TotalVatIncluded.ToString());
                FieldsDocument.Add("TotalDueAmount", TotalVatIncluded.ToString());
            }

            // SqlUpd builds an UPDATE of the PurchaseDocument row with this Id that sets every
            // collected column.
            string strSQL = SqlUpd("PurchaseDocument", FieldsDocument, DocumentId);
            oNonQuery(strSQL);
        }

        /// <summary>
        /// Sale-document counterpart of GetTVARates. It prices lines at SalePriceVatExcluded, takes
        /// VatAmount as stored on the item, computes ecotax from its VAT-exclusive amount, and
        /// updates the SaleDocument row. oDs needs the same "code" and "qte" columns.
        /// </summary>
        public void GetTVARatesBL(DataSet oDs, string DocumentId, bool EcoTaxTTC, double EcotaxVatAmount, double EcotaxAmountVatIncluded)
        {
            string[] TvaTab = new string[6];
            double[] RateTab = new double[6];
            double[] SubTotalTab = new double[6];
            double[] VatAmountTab = new double[6];
            double[] TotalTab = new double[6];
            double[] EcotaxAmountVatExcludedTab = new double[6];
            double[] EcotaxAmountVatIncludedTab = new double[6];
            double[] EcotaxVatAmountTab = new double[6];
            double TotalVatAmount = 0;
            double TotalVatAmountWithoutTVA = 0;
            double TotalVatIncluded = 0;

            // Both ecotax totals restart at zero and are rebuilt from the lines below, so the
            // values passed in do not reach the update.
            EcotaxVatAmount = 0;
            EcotaxAmountVatIncluded = 0;

            foreach (DataRow dr in oDs.Tables[0].Rows)
            {
                // Unlike the purchase version, this method does not recompute the item's VatAmount
                // here. The stored value feeds the sums directly.
                DataSet ItemDs = oDataSet("SELECT VatId, VatAmount, SalePriceVatExcluded, EcotaxId FROM Item WHERE Id='" + SqlEscape(dr["code"].ToString().Trim()) + "'");
                int itab = GetTabIndex(TvaTab, ItemDs.Tables[0].Rows[0]["VatId"].ToString());
                object Result_Rate = oScalar("SELECT Rate FROM Vat WHERE Id='" + SqlEscape(ItemDs.Tables[0].Rows[0]["VatId"].ToString()) + "'");
                string Rate = Result_Rate.ToString();
                if (ItemDs.Tables[0].Rows[0]["EcotaxId"].ToString() != "")
                {
                    object Result_EcotaxAmoutVatExcluded = oScalar("SELECT AmountVatExcluded FROM Ecotax WHERE Id='" + SqlEscape(ItemDs.Tables[0].Rows[0]["EcotaxId"].ToString()) + "'");
                    double EcotaxAmoutVatExcluded = double.Parse(Result_EcotaxAmoutVatExcluded.ToString());
                    // Ecotax VAT is worked out from the net amount and rounded to cents before it
                    // is multiplied by the quantity. For example, 0.83 at rate 20 gives 0.166,
                    // rounded to 0.17, so the inclusive amount is 1.00 per unit.
                    double EcotaxVatTVAAmout = double.Parse(Rate) * (EcotaxAmoutVatExcluded / 100);
                    EcotaxVatTVAAmout = Math.Round(EcotaxVatTVAAmout, 2);
                    EcotaxAmountVatExcludedTab[itab] = EcotaxAmountVatExcludedTab[itab] + (EcotaxAmoutVatExcluded * double.Parse(dr["qte"].ToString().Trim()));
                    EcotaxAmountVatIncludedTab[itab] = EcotaxAmountVatIncludedTab[itab] + ((EcotaxAmoutVatExcluded + EcotaxVatTVAAmout) * double.Parse(dr["qte"].ToString().Trim()));
                    EcotaxVatAmountTab[itab] = EcotaxVatAmountTab[itab] + (EcotaxVatTVAAmout * double.Parse(dr["qte"].ToString().Trim()));
                    // These running totals replace the zeroed parameters and are written to the
                    // document below and used in the EcoTaxTTC totals.
                    EcotaxVatAmount = EcotaxVatAmount + (EcotaxVatTVAAmout * double.Parse(dr["qte"].ToString().Trim()));
                    EcotaxAmountVatIncluded = EcotaxAmountVatIncluded + ((EcotaxAmoutVatExcluded + EcotaxVatTVAAmout) * double.Parse(dr["qte"].ToString().Trim()));
                }
                else
                {
                    EcotaxAmountVatExcludedTab[itab] = EcotaxAmountVatExcludedTab[itab] + 0;
                    EcotaxAmountVatIncludedTab[itab] = EcotaxAmountVatIncludedTab[itab] + 0;
                    EcotaxVatAmountTab[itab] = EcotaxVatAmountTab[itab] + 0;
                }

                // Same slot bookkeeping as in GetTVARates: the code and rate are stored after the
                // sums, so GetTabIndex can find this code for later lines.
                TvaTab[itab] = ItemDs.Tables[0].Rows[0]["VatId"].ToString();
                RateTab[itab] = double.Parse(Rate);
                // The sale price replaces the cost price. For example, price 40, stored VAT 8 and
                // qte 2 give a subtotal of 80 and a total of 96 for this line.
                SubTotalTab[itab] = SubTotalTab[itab] + (double.Parse(ItemDs.Tables[0].Rows[0]["SalePriceVatExcluded"].ToString()) * double.Parse(dr["qte"].ToString().Trim()));
                VatAmountTab[itab] = VatAmountTab[itab] + (double.Parse(ItemDs.Tables[0].Rows[0]["VatAmount"].ToString()) * double.Parse(dr["qte"].ToString().Trim()));
                TotalTab[itab] = TotalTab[itab] + ((double.Parse(ItemDs.Tables[0].Rows[0]["SalePriceVatExcluded"].ToString()) + double.Parse(ItemDs.Tables[0].Rows[0]["VatAmount"].ToString())) * double.Parse(dr["qte"].ToString().Trim()));
                TotalVatAmountWithoutTVA = TotalVatAmountWithoutTVA + (double.Parse(ItemDs.Tables[0].Rows[0]["VatAmount"].ToString()) * double.Parse(dr["qte"].ToString().Trim()));
                TotalVatAmount = TotalVatAmount + (double.Parse(ItemDs.Tables[0].Rows[0]["VatAmount"].ToString()) * double.Parse(dr["qte"].ToString().Trim()));
                TotalVatIncluded = TotalVatIncluded + ((double.Parse(ItemDs.Tables[0].Rows[0]["SalePriceVatExcluded"].ToString()) + double.Parse(ItemDs.Tables[0].Rows[0]["VatAmount"].ToString())) * double.Parse(dr["qte"].ToString().Trim()));
            }
            NameValueCollection FieldsDocumentLine = new NameValueCollection();
            for (int iTVA = 0; iTVA < 6; iTVA++)
            {
                if (TvaTab[iTVA] != "" && TvaTab[iTVA] != null)
                {
                    FieldsDocumentLine.Add("DetailVatAmount" + iTVA.ToString() + "_DetailVatId", TvaTab[iTVA]);
                    FieldsDocumentLine.Add("DetailVatAmount" + iTVA.ToString() + "_DetailVatRate", RateTab[iTVA].ToString());
                    FieldsDocumentLine.Add("DetailVatAmount" + iTVA.ToString() + "_DetailAmountVatExcluded", SubTotalTab[iTVA].ToString());
                    FieldsDocumentLine.Add("DetailVatAmount" + iTVA.ToString() + "_DetailVatAmount", VatAmountTab[iTVA].ToString());
                    FieldsDocumentLine.Add("DetailVatAmount" + iTVA.ToString() + "_DetailAmountVatIncluded", TotalTab[iTVA].ToString());
                    FieldsDocumentLine.Add("DetailVatAmount" + iTVA.ToString() + "_DetailVatAmountWithoutDepositAmount", VatAmountTab[iTVA].ToString());
                    FieldsDocumentLine.Add("DetailVatAmount" + iTVA.ToString() + "_VatAmountOnDebit", VatAmountTab[iTVA].ToString());
                    FieldsDocumentLine.Add("DetailVatAmount" + iTVA.ToString() + "_VatAmountOnDebitWithoutDeposit", VatAmountTab[iTVA].ToString());
                    FieldsDocumentLine.Add("DetailVatAmount" + iTVA.ToString() + "_EcotaxAmountVatExcluded", EcotaxAmountVatExcludedTab[iTVA].ToString());
                    FieldsDocumentLine.Add("DetailVatAmount" + iTVA.ToString() + "_EcotaxAmountVatIncluded", EcotaxAmountVatIncludedTab[iTVA].ToString());
                    FieldsDocumentLine.Add("DetailVatAmount" + iTVA.ToString() + "_EcotaxVatAmount", EcotaxVatAmountTab[iTVA].ToString());
                }
            }
            FieldsDocumentLine.Add("VatAmountWithoutEcotax", TotalVatAmountWithoutTVA.ToString());
            // The sale document also receives the document-level ecotax totals, which the purchase
            // version does not write.
            FieldsDocumentLine.Add("EcotaxVatAmount", EcotaxVatAmount.ToString());
            FieldsDocumentLine.Add("EcotaxAmountVatIncluded", EcotaxAmountVatIncluded.ToString());
            if (EcoTaxTTC)
            {
                FieldsDocumentLine.Add("VatAmount", (TotalVatAmount + EcotaxVatAmount).ToString());
                FieldsDocumentLine.Add("AmountVatIncluded", (TotalVatIncluded + EcotaxAmountVatIncluded).ToString());
                FieldsDocumentLine.Add("TotalDueAmount", (TotalVatIncluded + EcotaxAmountVatIncluded).ToString());
            }
            else
            {
                FieldsDocumentLine.Add("VatAmount", TotalVatAmount.ToString());
                FieldsDocumentLine.Add("AmountVatIncluded", TotalVatIncluded.ToString());
                FieldsDocumentLine.Add("TotalDueAmount", TotalVatIncluded.ToString());
            }

            // Updates the SaleDocument row identified by DocumentId with every collected column.
            string strUPD = SqlUpd("SaleDocument", FieldsDocumentLine, DocumentId);
            oNonQuery(strUPD);
        }

        /// <summary>
        /// Maps the item's stored TrackingMode to the enum. "1" gives Serie and "2" gives Lot. Any
        /// other value, a missing item (null result) or any exception gives Standard, so the caller
        /// always receives a mode.
        /// </summary>
        public TrackingMode GetTrackingMode(string Code)
        {
            TrackingMode iMode;
            try
            {
                // Quotes are doubled inline here, which has the same effect as SqlEscape.
                object Result = oScalar("SELECT TrackingMode FROM Item WHERE Id='" + Code.Replace("'", "''") + "'");
                if (Result != null)
                {
                    switch (Result.ToString())
                    {
                        case "1":
                            iMode = TrackingMode.Serie;
                            break;
                        case "2":
                            iMode = TrackingMode.Lot;
                            break;
                        default:
                            iMode = TrackingMode.Standard;
                            break;
                    }
                }
                else
                {
                    iMode = TrackingMode.Standard;
                }
            }
            catch (System.Exception)
            {
                iMode = TrackingMode.Standard;
            }
            return iMode;
        }

        /// <summary>
        /// Checks a third party whose table name is passed in TierType, and returns "" when the
        /// party exists and all six address fields are filled. Otherwise it returns a French
        /// message: either that the party no longer exists, or a list with one label per empty
        /// field.
        /// </summary>
        private string CheckAdd(string TierId, string TierType)
        {
            string strResult = "";

            object Result = oScalar("SELECT Id FROM " + TierType + " WHERE Id='" + SqlEscape(TierId) + "'");
            if (Result == null)
            {
                // "Inconnu" only marks the result as non-empty. It is replaced by the message for
                // the missing party just below.
                strResult = "Inconnu";
            }

            if (strResult != "")
            {

                // Any TierType other than "Supplier" is worded as a customer.
                if (TierType == "Supplier")
                {
                    strResult = "Le Fournisseur " + TierId + " n'existe plus.";
                }
                else
                {
                    strResult = "Le Client " + TierId + " n'existe plus.";
                }
                return strResult;
            }
            // Labels, keyed by column name, used to name each empty field in the message. The
            // constructor argument only sets the initial capacity.
            NameValueCollection ErrorString = new System.Collections.Specialized.NameValueCollection(6);
            ErrorString.Add("MainDeliveryAddress_ZipCode", "Le code postal de livraison");
            ErrorString.Add("MainDeliveryAddress_City", "La ville de livraison");
            ErrorString.Add("MainDeliveryAddress_CountryIsoCode", "Le pays de livraison");
            ErrorString.Add("MainInvoicingAddress_ZipCode", "Le code postal de facturation");
            ErrorString.Add("MainInvoicingAddress_City", "La ville de facturation");
            ErrorString.Add("MainInvoicingAddress_CountryIsoCode", "Le pays de facturation");
            // One state per column: "" means the field is filled and "PB" means it is empty. The
            // capacity of 8 does not limit the six entries.
            NameValueCollection ErrorState = new System.Collections.Specialized.NameValueCollection(8);
            ErrorState.Add("MainDeliveryAddress_ZipCode", "");
            ErrorState.Add("MainDeliveryAddress_City", "");
            ErrorState.Add("MainDeliveryAddress_CountryIsoCode", "");
            ErrorState.Add("MainInvoicingAddress_ZipCode", "");
            ErrorState.Add("MainInvoicingAddress_City", "");
            ErrorState.Add("MainInvoicingAddress_CountryIsoCode", "");

            foreach (string iName in ErrorState.AllKeys)
            {
                // Runs one query per column. The row only comes back when the column is not equal
                // to '', and a NULL column also fails that test in SQL, so both empty and NULL
                // fields are flagged.
                Result = oScalar("SELECT Id FROM " + TierType + " WHERE Id='" + SqlEscape(TierId) + "' AND " + iName + "<>''");
                if (Result == null)
                {
                    ErrorState[iName] = "PB";
                }
            }
            // Messages follow the order the keys were added, delivery fields first and then
            // invoicing fields, one line each.
            foreach (string iName in ErrorState.AllKeys)
            {
                if (ErrorState[iName] == "PB")
                {
                    strResult = strResult + ErrorString[iName] + "\r\n";
                }
            }
            if (strResult != "")
            {
                if (TierType == "Supplier")
                {
                    strResult = "Veuillez vérifier les informations suivantes du Fournisseur " + TierId + " : \r\n" + strResult;
                }
                else
                {
                    strResult = "Veuillez vérifier les informations suivantes du Client " + TierId + " : \r\n" + strResult;
                }
            }
            return strResult;

        }

        /// <summary>
        /// Reads a named option value for use as a prefix. It falls back to DefaultPrefixe when the
        /// option row is missing or when anything in the lookup throws.
        /// </summary>
        private string GetPrefixe(string OptionName, string DefaultPrefixe)
        {
            try
            {
                // Runs its parameterized query on the connection from Connect, rather than the
                // oScalar path.
                System.Data.SqlClient.SqlConnection OpenLineConn = Connect();
                // Passing Transaction enlists the query in the ongoing transaction, so it can see
                // rows written earlier in that transaction.
                System.Data.SqlClient.SqlCommand OpenLineCmd = new System.Data.SqlClient.SqlCommand("SELECT OptionValue FROM EbpSysOptions WHERE OptionName=@OptionName", OpenLineConn, Transaction);
                OpenLineCmd.Parameters.AddWithValue("@OptionName", OptionName);
                object Result = OpenLineCmd.ExecuteScalar();
                Release(OpenLineConn);
                if (Result == null)
                {
                    return DefaultPrefixe;
                }
                else
                {
                    return Result.ToString();
                }
            }
            catch
            {
                return DefaultPrefixe;
            }
        }

        /// <summary>
        /// Derives a padding width from the length of the stored counter text. For example, a
        /// stored "00042" gives 5. A missing counter or any error gives DefaultPadLength.
        /// </summary>
        private int GetSuffixePadLength(string Field, int DefaultPadLength)
        {
            try
            {
                System.Data.SqlClient.SqlConnection OpenLineConn = Connect();
                System.Data.SqlClient.SqlCommand OpenLineCmd = new System.Data.SqlClient.SqlCommand("SELECT incValue FROM EbpSysAutoIncrement WHERE incName=@Field", OpenLineConn, Transaction);
                OpenLineCmd.Parameters.AddWithValue("@Field", Field);
                object Result = OpenLineCmd.ExecuteScalar();
                Release(OpenLineConn);
                if (Result == null)
                {
                    return DefaultPadLength;
                }
                else
                {
                    return Result.ToString().Length;
                }
            }
            catch
            {
                return DefaultPadLength;
            }
        }

        /// <summary>
        /// Returns the counter's current stored text unchanged, padding included. A missing row
        /// makes the result null, so ToString throws and the catch returns "1". Any other error
        /// also returns "1".
        /// </summary>
        private string AutoIncrement(string Field)
        {
            try
            {
                System.Data.SqlClient.SqlConnection OpenLineConn = Connect();
                System.Data.SqlClient.SqlCommand OpenLineCmd = new System.Data.SqlClient.SqlCommand("SELECT incValue FROM EbpSysAutoIncrement WHERE incName=@Field", OpenLineConn, Transaction);
                OpenLineCmd.Parameters.AddWithValue("@Field", Field);
                object Result = OpenLineCmd.ExecuteScalar();
                Release(OpenLineConn);
                return Result.ToString();
            }
            catch
            {
                return "1";
            }

        }

        // Incrémente la variable de Base
        private void NextAutoIncrement(string Field, int Pad)
        {
            // Reads the counter, adds one and writes it back padded. For example, "0041" with Pad
            // 4 becomes "0042". PadLeft never truncates, so 9999 + 1 with Pad 4 gives "10000".
            try
            {
                System.Data.SqlClient.SqlConnection OpenLineConn = Connect();
                System.Data.SqlClient.SqlCommand OpenLineCmd = new System.Data.SqlClient.SqlCommand("SELECT incValue FROM EbpSysAutoIncrement WHERE incName=@Field", OpenLineConn, Transaction);
                OpenLineCmd.Parameters.AddWithValue("@Field", Field);
                object Result = OpenLineCmd.ExecuteScalar();
                Release(OpenLineConn);
                int iNextValue = int.Parse(Result.ToString());
                iNextValue = iNextValue + 1;
                // int.Parse drops the stored leading zeros before the increment. The new text is
                // re-padded to Pad, which can differ from the stored width.
                oNonQuery("UPDATE EbpSysAutoIncrement SET incValue='" + iNextValue.ToString().PadLeft(Pad, '0') + "' WHERE incName='" + SqlEscape(Field) + "'");
            }
            catch (NullReferenceException)
            {
                // Only a missing row lands here: its null read fails and the row is created at
                // "2", padded (for example "0002"). This follows the "1" that AutoIncrement
                // returns for a missing row. Any other error goes to the caller.
                string NextValue = "2";
                oNonQuery("INSERT EbpSysAutoIncrement (incName, incValue) VALUES ('" + SqlEscape(Field) + "', '" + NextValue.PadLeft(Pad, '0') + "')");
            }
        }

        /// <summary>
        /// Returns Total percent of Vat without rounding. For example, "19.99" and "20" give 3.998.
        /// Both strings are parsed with the current culture's number format.
        /// </summary>
        private double VatCalculateNoRound(string Total, string Vat)
        {
            double fTotal = double.Parse(Total);
            double fVat = double.Parse(Vat);
            double fResult = (fTotal * fVat) / 100;
            return fResult;
        }

        /// <summary>
        /// Same as VatCalculateNoRound, then rounded to 2 decimals with Math.Round's default
        /// to-even rule. For example, 3.998 becomes 4.
        /// </summary>
        private double VatCalculate(string Total, string Vat)
        {
            double fTotal = double.Parse(Total);
            double fVat = double.Parse(Vat);
            double fResult = (fTotal * fVat) / 100;
            return Math.Round(fResult, 2);
        }

        // Calcule Value * Quantity
        private double CalculateNoRound(string Value, string Quantity)
        {
            // The shortcut only matches the exact text "0". Values such as "0.00" go through
            // parsing and still give 0.
            if (Value == "0" || Quantity == "0")
            {
                return 0;
            }
            double fValue = double.Parse(Value);
            double fQte = double.Parse(Quantity);

            double fResult = fValue * fQte;
            return fResult;
        }
        // Calcule Value * Quantity
        private double Calculate(string Value, string Quantity, bool NoRound)
        {
            // Returns the raw product without rounding, like CalculateNoRound but without the zero
            // shortcut.
            double fValue = double.Parse(Value);
            double fQte = double.Parse(Quantity);

            double fResult = fValue * fQte;
            return fResult;
        }
        // Calcule Value * Quantity
        private double Calculate(string Value, string Quantity)
        {
            // The product is rounded to 2 decimals. For example, "2.5" and "3.333" give 8.3325,
            // which becomes 8.33.
            double fValue = double.Parse(Value);
            double fQte = double.Parse(Quantity);

            double fResult = fValue * fQte;
            return Math.Round(fResult, 2);
        }
        // Calcule Value * Quantity + Bonus
        private double Calculate(string Value, string Quantity, string Bonus)
        {
            double fValue = double.Parse(Value);
            double fQte = double.Parse(Quantity);
            double fBonus = double.Parse(Bonus);

            // Rounding happens once, after the bonus is added, not on the product alone. For
            // example, "10", "3" and "0.5" give 30.5.
            double fResult = (fValue * fQte) + fBonus;
            return Math.Round(fResult, 2);
        }

        /// <summary>
        /// Reads one row by Id and adds each non-blank column to NVC under its alias name. Alias
        /// must have at least as many entries as Fields, and the row must exist, because Rows[0] is
        /// read without a check.
        /// </summary>
        private void DsToFields(string Table, string Id, string[] Fields, string[] Alias, ref NameValueCollection NVC)
        {
            string SQL = "SELECT ";
            for (int i = 0; i < Fields.Length; i++)
            {
                // Builds "SELECT f0 as a0, f1 as a1, " and the Substring step then cuts the
                // trailing ", ". This needs at least one field to leave a valid select list.
                SQL = SQL + Fields[i] + " as " + Alias[i] + ", ";
            }
            SQL = SQL.Substring(0, SQL.Length - 2);
            SQL = SQL + " FROM " + Table + " ";
            SQL = SQL + "WHERE Id='" + SqlEscape(Id) + "'";
            DataSet ds = oDataSet(SQL);
            for (int ic = 0; ic < ds.Tables[0].Columns.Count; ic++)
            {
                if (ds.Tables[0].Rows[0][ic].ToString().Trim() != "")
                {
                    // Add appends: if NVC already has this key, the new value is joined to the old
                    // one with a comma rather than replacing it.
                    NVC.Add(ds.Tables[0].Columns[ic].ColumnName, ds.Tables[0].Rows[0][ic].ToString());
                }
            }
        }

        /// <summary>
        /// Like DsToFields, but filters with a caller-written WHERE clause and takes the first row
        /// returned. No row leaves NVC unchanged.
        /// </summary>
        private void GetCustomDesc(string Table, string Clauz, string[] Fields, string[] Alias, ref NameValueCollection NVC)
        {
            string SQL = "SELECT TOP 1 ";
            for (int i = 0; i < Fields.Length; i++)
            {
                SQL = SQL + Fields[i] + " as " + Alias[i] + ", ";
            }
            SQL = SQL.Substring(0, SQL.Length - 2);
            SQL = SQL + " FROM " + Table + " ";
            SQL = SQL + "WHERE " + Clauz;
            DataSet ds = oDataSet(SQL);
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                for (int ic = 0; ic < ds.Tables[0].Columns.Count; ic++)
                {
                    if (ds.Tables[0].Rows[0][ic].ToString().Trim() != "")
                    {
                        // Assigning through the indexer replaces any existing value for the key,
                        // unlike the Add used in DsToFields. Blank columns leave earlier values in
                        // place.
                        NVC[ds.Tables[0].Columns[ic].ColumnName] = ds.Tables[0].Rows[0][ic].ToString();
                    }
                }
            }
        }
    }
}
