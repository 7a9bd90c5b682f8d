/*
 * Moves captured document lines from staging capture tables into the business database, and also
 * offers a small SQL console. Each Ins* method follows the same path. It loads a piece's capture
 * lines into a DataSet, may merge duplicate lines with an AutoFusion helper, and checks items and
 * header data through EbpOpenLine2. It then runs that engine's matching *_STR insert inside a
 * transaction, which is committed only when the insert returns "OK". On success it copies scanned
 * barcodes onto items and deletes the consumed capture rows. Failures come back as message strings
 * rather than exceptions in most paths.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace GalleDor
{
    /// <summary>
    /// Holds two connection settings (string, mode, database name) plus three cached schema-probe
    /// flags. The import, probe, Query and NonQuery methods only read set 1. Set 2 is reached only
    /// by ConnectionTest with an ID other than "1".
    /// </summary>
    public class EbpOpenLine
    {
        /// <summary>
        /// The three flags are filled by the probe methods, by the three-argument constructor and
        /// again by each Ins* method that passes them on. They default to false.
        /// </summary>
        private bool versionCinq;
        private bool versionSix;
        private bool versionSixB;
        private string connectionString1;
        private string connectionString2;
        private string base1;
        private string base2;
        /// <summary>
        /// Mode is compared to the exact string "SQL". Any other value makes ConnectionTest, Query
        /// and NonQuery skip the database entirely.
        /// </summary>
        private string mode1;
        private string mode2;
        
        public EbpOpenLine() { }

        /// <summary>
        /// Probes the schema right away, so it opens three connections to set 1 during
        /// construction. A probe that fails, whether from a missing column or an unreachable
        /// server, leaves its flag false.
        /// </summary>
        public EbpOpenLine(string connectionString1, string mode1, string base1)
        {
            this.ConnectionString1 = connectionString1;
            this.Mode1 = mode1;
            this.Base1 = base1;
            VersionCinq = isVersionCinq();
            VersionSix = isVersionSix();
            VersionSixB = isVersionSixB();
        }

        /// <summary>
        /// Unlike the three-argument constructor, this one runs no schema probes, so the version
        /// flags stay false until set or re-probed.
        /// </summary>
        public EbpOpenLine(string connectionString1, string mode1, string base1, string connectionString2, string mode2, string base2)
        {
            this.ConnectionString1 = connectionString1;
            this.Mode1 = mode1;
            this.Base1 = base1;
            this.ConnectionString2 = connectionString2;
            this.Mode2 = mode2;
            this.Base2 = base2;
        }
        
        public bool VersionCinq
        {
            get { return this.versionCinq; }
            set { this.versionCinq = value; }
        }

        public bool VersionSix
        {
            get { return this.versionSix; }
            set { this.versionSix = value; }
        }

        public bool VersionSixB
        {
            get { return this.versionSixB; }
            set { this.versionSixB = value; }
        }

        public string ConnectionString1
        {
            get { return connectionString1; }
            set { connectionString1 = value; }
        }

        public string Base1
        {
            get { return base1; }
            set { base1 = value; }
        }

        public string Mode1
        {
            get { return mode1; }
            set { mode1 = value; }
        }

        public string ConnectionString2
        {
            get { return connectionString2; }
            set { connectionString2 = value; }
        }

        public string Base2
        {
            get { return base2; }
            set { base2 = value; }
        }

        public string Mode2
        {
            get { return mode2; }
            set { mode2 = value; }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted literal. It is used both in SQL
        /// text and in DataTable.Select filter expressions, which escape quotes the same way. A
        /// null input returns null, which string concatenation then treats as empty.
        /// </summary>
        private static string SqlText(string Value)
        {
            if (Value == null) { return null; }
            return Value.Replace("'", "''");
        }

        /// <summary>
        /// Detects a schema feature by querying a column that may not exist. The method returns
        /// true only if both SELECTs run. Any exception, including a connection or database-switch
        /// failure, yields false, so an unreachable server looks the same as an older schema.
        /// </summary>
        public bool isVersionCinq()
        {
            SqlConnection oConnectionInt = new SqlConnection(ConnectionString1);
            try
            {
                oConnectionInt.Open();
                oConnectionInt.ChangeDatabase(Base1);
                // ExecuteScalar's result is ignored; only whether the statement throws matters.
                // TOP 1 keeps the probe cheap even on large tables.
                SqlCommand cmd = new SqlCommand("SELECT TOP 1 DeliveryOrderPreparationState FROM SaleDocument",oConnectionInt);
                cmd.ExecuteScalar();
                cmd = new SqlCommand("SELECT TOP 1 DeliveryOrderPreparationState FROM PurchaseDocument", oConnectionInt);
                cmd.ExecuteScalar();
                oConnectionInt.Close();
                return true;
            }
            catch
            {
                return false;
            }
            finally { oConnectionInt.Close(); }
        }

        /// <summary>
        /// Same probe pattern as isVersionCinq, checking a different column on both the sale and
        /// purchase document tables.
        /// </summary>
        public bool isVersionSix()
        {
            SqlConnection oConnectionInt = new SqlConnection(ConnectionString1);
            try
            {
                oConnectionInt.Open();
                oConnectionInt.ChangeDatabase(Base1);
                SqlCommand cmd = new SqlCommand("SELECT TOP 1 ReturnState FROM SaleDocument", oConnectionInt);
                cmd.ExecuteScalar();
                cmd = new SqlCommand("SELECT TOP 1 ReturnState FROM PurchaseDocument", oConnectionInt);
                cmd.ExecuteScalar();
                oConnectionInt.Close();
                return true;
            }
            catch
            {
                return false;
            }
            finally { oConnectionInt.Close(); }
        }

        /// <summary>
        /// Same probe pattern, checking a single column on the SaleDocumentEx table only.
        /// </summary>
        public bool isVersionSixB()
        {
            SqlConnection oConnectionInt = new SqlConnection(ConnectionString1);
            try
            {
                oConnectionInt.Open();
                oConnectionInt.ChangeDatabase(Base1);
                SqlCommand cmd = new SqlCommand("SELECT TOP 1 EcotaxFurnitureAmountVatExcluded FROM SaleDocumentEx", oConnectionInt);
                cmd.ExecuteScalar();
                oConnectionInt.Close();
                return true;
            }
            catch
            {
                return false;
            }
            finally { oConnectionInt.Close(); }
        }

        /// <summary>
        /// Private probe used only to feed the insert engines. It checks one column on the Customer
        /// table.
        /// </summary>
        private bool isVersionSeven()
        {
            SqlConnection oConnectionInt = new SqlConnection(ConnectionString1);
            try
            {
                oConnectionInt.Open();
                oConnectionInt.ChangeDatabase(Base1);
                SqlCommand cmd = new SqlCommand("SELECT TOP 1 InvoicingChargesVatId FROM Customer", oConnectionInt);
                cmd.ExecuteScalar();
                oConnectionInt.Close();
                return true;
            }
            catch
            {
                return false;
            }
            finally { oConnectionInt.Close(); }
        }

        private bool isVersionSevenB()
        {
            return true;
        }

        /// <summary>
        /// Runs the same two-query test as isVersionCinq but returns a display label instead of a
        /// bool. The catch branch returns the "earlier version" label for any failure.
        /// </summary>
        public string isVersionCinq_STR()
        {
            SqlConnection oConnectionInt = new SqlConnection(ConnectionString1);
            try
            {
                oConnectionInt.Open();
                oConnectionInt.ChangeDatabase(Base1);
                SqlCommand cmd = new SqlCommand("SELECT TOP 1 DeliveryOrderPreparationState FROM SaleDocument", oConnectionInt);
                cmd.ExecuteScalar();
                cmd = new SqlCommand("SELECT TOP 1 DeliveryOrderPreparationState FROM PurchaseDocument", oConnectionInt);
                cmd.ExecuteScalar();
                oConnectionInt.Close();
                return "Version 5";
            }
            catch
            {
                return "Version antérieure";
            }
            finally { oConnectionInt.Close(); }
        }
        
        /// <summary>
        /// Delegates to a fresh EbpOpenLine2 bound to connection set 1. Each call builds its own
        /// engine, so no state is shared between calls.
        /// </summary>
        public string CheckReport()
        {
            EbpOpenLine2 engine = new EbpOpenLine2(ConnectionString1,Base1);
            return engine.CheckReport();
        }

        public string CheckModelesImport()
        {
            EbpOpenLine2 engine = new EbpOpenLine2(ConnectionString1, Base1);
            return engine.CheckModelesImport();
        }
        
        /// <summary>
        /// Imports a purchase piece's capture lines. Steps run in order: load, optional merge when
        /// AutoFusion is 1, item check, supplier lookup, document number lookup, version probes,
        /// transactional insert, then cleanup. Each step runs only while Result is still empty. Any
        /// non-empty Result from an earlier step is returned as is.
        /// </summary>
        public string InsBRFCF(string PieceId, int AutoFusion)
        {
            EbpOpenLine2 engine = new EbpOpenLine2(ConnectionString1, Base1);
            DataSet CurrentBdd = engine.oDataSet("SELECT CaptureId as id, ItemId as code, TrackingNumber as lot, Quantity as qte FROM Velrenia_PurchaseDocumentCapture WHERE Id='" + SqlText(PieceId) + "'");
            // Keeps a reference to the unmerged lines. After a merge, CurrentBdd holds fewer rows
            // with only the first id of each group, and cleanup must delete every original capture
            // row.
            DataSet CapturedBdd = CurrentBdd;
            if (AutoFusion == 1) { CurrentBdd = this.AutoFusion(CurrentBdd); }
            string Result="";
            // An empty or missing result set skips all work and returns the "no lines" message
            // instead of an error.
            if (CurrentBdd != null && CurrentBdd.Tables.Count > 0 && CurrentBdd.Tables[0].Rows.Count > 0)
            {
                // CheckArticles returns an empty string when all items pass. A non-empty message
                // stops every later step.
                Result = engine.CheckArticles(CurrentBdd);
                string SupplierId="";
                string DocNum="";
                if (Result == "")
                {
                    // oScalar returning null, meaning no row, is reported as a missing supplier.
                    // The piece id is also the id of the purchase document itself.
                    object scal = engine.oScalar("SELECT SupplierId FROM PurchaseDocument WHERE Id='" + SqlText(PieceId) + "'");
                    if (scal == null)
                    { Result = "Impossible de trouver le fournisseur associé à la pièce '" + PieceId + "'"; }
                    else { SupplierId = scal.ToString(); }
                }
                if (Result == "")
                {
                    object scal = engine.oScalar("SELECT DocumentNumber FROM PurchaseDocument WHERE Id='" + SqlText(PieceId) + "'");
                    if (scal == null)
                    { Result = "Impossible de trouver le numéro associé à la pièce '" + PieceId + "'"; }
                    else { DocNum = scal.ToString(); }
                }
                if (Result == "")
                {
                    // The flags are re-probed here, not taken from the constructor, so a
                    // two-argument-constructed or stale instance still passes current schema facts
                    // to the insert.
                    VersionCinq = isVersionCinq();
                    VersionSix = isVersionSix();
                    VersionSixB = isVersionSixB();
                    bool IsVersionSeven = isVersionSeven();
                    bool isVersionSevenB = this.isVersionSevenB();
                    // Result is still "" when EndTransaction runs if InsBRFCF_STR throws. The
                    // transaction is then closed with false and the exception propagates to the
                    // caller.
                    engine.BeginTransaction();
                    try { Result= engine.InsBRFCF_STR(CurrentBdd, SupplierId, DocNum, VersionCinq, VersionSix, VersionSixB, IsVersionSeven, isVersionSevenB); }
                    finally { engine.EndTransaction(Result == "OK"); }
                }
                // Barcode update and deletion happen outside the insert transaction. A failure
                // there does not undo the inserted document.
                if (Result == "OK")
                {
                    // Must run before the delete loop, because CabUpdate reads ItemId and Cab from
                    // the capture rows that are about to be removed.
                    this.CabUpdate("Velrenia_PurchaseDocumentCapture", "Id='" + SqlText(PieceId) + "'");
                    // Deletes capture rows one by one using the CaptureId aliased as id in the
                    // original load. Rows merged away by AutoFusion are removed too.
                    DataRow[] LinesToDelete = CapturedBdd.Tables[0].Select();
                    foreach (DataRow Line in LinesToDelete)
                    {
                        engine.oNonQuery("DELETE FROM Velrenia_PurchaseDocumentCapture WHERE CaptureId='" + SqlText(Line["id"].ToString()) + "'");
                    }
                }
            }
            else { Result = "Aucune ligne à transmettre"; }
            return Result;
        }

        /// <summary>
        /// Imports a captured sale order. Its header (customer, comment, delivery date) comes from
        /// the capture header table through three separate scalar queries, and its lines from the
        /// capture line table. A missing header row returns an error before any line is read.
        /// </summary>
        public string InsCM(string CmdId, int AutoFusion)
        {
            string Result = ""; string CustomerId = ""; 
            EbpOpenLine2 engine = new EbpOpenLine2(ConnectionString1, Base1);
            object oCustomerId = engine.oScalar("SELECT CustomerId FROM Velrenia_SaleOrderCapture WHERE Id='" + SqlText(CmdId) + "'");
            if (oCustomerId == null) { Result = "Impossible de trouver la commande."; }
            else
            {
                CustomerId = oCustomerId.ToString(); 
                string Txt = "";
                object oComment = engine.oScalar("SELECT Comment FROM Velrenia_SaleOrderCapture WHERE Id='" + SqlText(CmdId) + "'");
                // A null comment or date leaves an empty string, so the insert still receives a
                // non-null text value.
                if (oComment != null) { Txt = oComment.ToString(); }
                string DelDate = "";
                object oDate = engine.oScalar("SELECT DeliveryDate FROM Velrenia_SaleOrderCapture WHERE Id='" + SqlText(CmdId) + "'");
                if (oDate != null) { DelDate= oDate.ToString(); }
                DataSet CurrentBdd = engine.oDataSet("SELECT Id as id, ItemId as code, Quantity as qte, Prix as prix FROM Velrenia_SaleOrderCaptureLine WHERE CaptureId='" + SqlText(CmdId) + "'");
                // Merging here is by item code and unit price together. Lines for the same item at
                // two different prices stay separate.
                if (AutoFusion == 1) { CurrentBdd = AutoFusionPrix(CurrentBdd); }
                if (CurrentBdd != null && CurrentBdd.Tables.Count > 0 && CurrentBdd.Tables[0].Rows.Count > 0)
                {
                    Result = engine.CheckArticles(CurrentBdd);
                    if (Result == "")
                    {
                        VersionCinq = isVersionCinq();
                        VersionSix = isVersionSix();
                        VersionSixB = isVersionSixB();
                        bool IsVersionSeven = isVersionSeven();
                        bool isVersionSevenB = this.isVersionSevenB();
                        engine.BeginTransaction();
                        // Runs inside the same commit-only-on-"OK" transaction pattern as
                        // InsBRFCF.
                        try { Result = engine.InsCM_STR(CurrentBdd, CustomerId, "CmdName", null, null, VersionCinq, Txt, DelDate, VersionSix, VersionSixB, IsVersionSeven, isVersionSevenB); }
                        finally { engine.EndTransaction(Result == "OK"); }
                    }
                    if (Result == "OK")
                    {
                        // Reads barcodes from the line table before both header and lines are
                        // deleted. Deletion here is by CaptureId, so it needs no copy of the
                        // unmerged rows.
                        CabUpdate("Velrenia_SaleOrderCaptureLine", "CaptureId='" + SqlText(CmdId) + "'");
                        engine.oNonQuery("DELETE FROM Velrenia_SaleOrderCapture WHERE Id='" + SqlText(CmdId) + "'");
                        engine.oNonQuery("DELETE FROM Velrenia_SaleOrderCaptureLine WHERE CaptureId='" + SqlText(CmdId) + "'");
                    }
                }
                else { Result = "Aucune ligne à transmettre"; }
            }
            return Result;
        }

        /// <summary>
        /// Mirrors InsBRFCF for a sale piece. The customer and document number come from
        /// SaleDocument, lines come from the sale capture table, and InsBLCM_STR does the insert.
        /// </summary>
        public string InsBLCM(string PieceId, int AutoFusion)
        {
            EbpOpenLine2 engine = new EbpOpenLine2(ConnectionString1, Base1);
            DataSet CurrentBdd = engine.oDataSet("SELECT CaptureId as id, ItemId as code, TrackingNumber as lot, Quantity as qte FROM Velrenia_SaleDocumentCapture WHERE Id='" + SqlText(PieceId) + "'");
            DataSet CapturedBdd = CurrentBdd;
            if (AutoFusion == 1) { CurrentBdd = this.AutoFusion(CurrentBdd); }
            string Result="";
            if (CurrentBdd != null && CurrentBdd.Tables.Count > 0 && CurrentBdd.Tables[0].Rows.Count > 0)
            {
                Result = engine.CheckArticles(CurrentBdd);
                string CustomerId="";
                string DocNum="";
                if (Result == "")
                {
                    object scal = engine.oScalar("SELECT CustomerId FROM SaleDocument WHERE Id='" + SqlText(PieceId) + "'");
                    if (scal == null)
                    { Result = "Impossible de trouver le client associé à la pièce '" + PieceId + "'"; }
                    else { CustomerId = scal.ToString(); }
                }
                if (Result == "")
                {
                    object scal = engine.oScalar("SELECT DocumentNumber FROM SaleDocument WHERE Id='" + SqlText(PieceId) + "'");
                    if (scal == null)
                    { Result = "Impossible de trouver le numéro associé à la pièce '" + PieceId + "'"; }
                    else { DocNum = scal.ToString(); }
                }
                if (Result == "")
                {
                    VersionCinq = isVersionCinq();
                    VersionSix = isVersionSix();
                    VersionSixB = isVersionSixB();
                    bool IsVersionSeven = isVersionSeven();
                    bool isVersionSevenB = this.isVersionSevenB();
                    engine.BeginTransaction();
                    try { Result = engine.InsBLCM_STR(CurrentBdd, CustomerId, DocNum, null, null, VersionCinq, VersionSix, VersionSixB, IsVersionSeven, isVersionSevenB); }
                    finally { engine.EndTransaction(Result == "OK"); }
                }
                if (Result == "OK")
                {
                    // Must run before the per-line deletes, for the same reason as in InsBRFCF:
                    // the barcode data lives in the capture rows being deleted.
                    this.CabUpdate("Velrenia_SaleDocumentCapture", "Id='" + SqlText(PieceId) + "'");
                    DataRow[] LinesToDelete = CapturedBdd.Tables[0].Select();
                    foreach (DataRow Line in LinesToDelete)
                    {
                        engine.oNonQuery("DELETE FROM Velrenia_SaleDocumentCapture WHERE CaptureId='" + SqlText(Line["id"].ToString()) + "'");
                    }
                }
            }
            else { Result = "Aucune ligne à transmettre"; }
            return Result;
        }
        
        /// <summary>
        /// Imports a stock-count piece. Unlike the other importers it always merges lines and does
        /// not test for an empty line set before calling CheckArticles. On success it updates
        /// barcodes but deletes no capture rows.
        /// </summary>
        public string InsINV(string PieceId)
        {
            EbpOpenLine2 engine = new EbpOpenLine2(ConnectionString1, Base1);
            DataSet CurrentBdd = engine.oDataSet("SELECT CaptureId as id, ItemId as code, TrackingNumber as lot, Quantity as qte FROM Velrenia_StockDocumentCapture WHERE Id='" + SqlText(PieceId) + "'");
            // Merging is unconditional here; there is no AutoFusion parameter.
            CurrentBdd = AutoFusion(CurrentBdd);
            string Result = engine.CheckArticles(CurrentBdd);
            string DocNum="";
            if (Result == "")
            {
                object scal = engine.oScalar("SELECT DocumentNumber FROM StockDocument WHERE Id='" + SqlText(PieceId) + "'");
                if (scal == null)
                { Result = "Impossible de trouver le numéro associé à la pièce '" + PieceId + "'"; }
                else { DocNum = scal.ToString(); }
            }
            if (Result == "")
            {
                engine.BeginTransaction();
                try { Result = engine.InsINV_STR(CurrentBdd, DocNum); }
                finally { engine.EndTransaction(Result == "OK"); }
                // The commit-or-rollback decision has already been made when this line runs, so
                // barcode copying happens only after a committed insert.
                if (Result == "OK") { this.CabUpdate("Velrenia_StockDocumentCapture", "Id='" + SqlText(PieceId) + "'"); }
            }
            return Result;
        }

        /// <summary>
        /// Imports a stock-in piece. The target storehouse comes from the capture header, or else
        /// from the storehouse flagged Main='1'. Lines carry their own storehouse and location
        /// columns, so merging uses AutoFusionDepLoc.
        /// </summary>
        public string InsBE(string PieceId, int AutoFusion)
        {
            EbpOpenLine2 engine = new EbpOpenLine2(ConnectionString1, Base1);
            bool IsVersionSix = isVersionSix();
            bool IsVersionSevenB = isVersionSevenB();
            string StockId = "";
            // A missing header row falls back to the main storehouse. A null column value also
            // reaches the fallback, since oScalar's result is compared to null.
            object scal = engine.oScalar("SELECT StorehouseId FROM Velrenia_StockInCapture WHERE Id='" + SqlText(PieceId) + "'");
            if (scal != null) { StockId = scal.ToString(); }
            else
            {
                scal = engine.oScalar("SELECT Id FROM Storehouse WHERE Main='1'");
                StockId = scal.ToString();
            }
        
            DataSet CurrentBdd = engine.oDataSet("SELECT Id as id, ItemId as code, TrackingNumber as lot, Quantity as qte, StorehouseId as dep, LocationId as loc FROM Velrenia_StockInCaptureLine WHERE CaptureId='" + SqlText(PieceId) + "'");
            DataSet CapturedBdd = CurrentBdd;
            // Groups by item, lot, storehouse and location, so identical items stored in different
            // places stay separate.
            if (AutoFusion == 1) { CurrentBdd = AutoFusionDepLoc(CurrentBdd); }
            string Result = engine.CheckArticles(CurrentBdd);
            if (Result == "")
            {
                engine.BeginTransaction();
                try { Result = engine.InsBEPME_STR(CurrentBdd, StockId, IsVersionSix, IsVersionSevenB); }
                finally { engine.EndTransaction(Result == "OK"); }
            }
            if (Result == "OK")
            {
                // The header is deleted by Id, and then each original line by its own Id taken
                // from the unmerged copy.
                this.CabUpdate("Velrenia_StockInCaptureLine", "CaptureId='" + SqlText(PieceId) + "'");
                engine.oNonQuery("DELETE FROM Velrenia_StockInCapture WHERE Id='" + SqlText(PieceId) + "'");
                DataRow[] LinesToDelete = CapturedBdd.Tables[0].Select();
                foreach (DataRow Line in LinesToDelete)
                {
                    engine.oNonQuery("DELETE FROM Velrenia_StockInCaptureLine WHERE Id='" + SqlText(Line["id"].ToString()) + "'");
                }
            }
            return Result;
        }

        /// <summary>
        /// Stock-out counterpart of InsBE, using the stock-out capture tables and InsBSPME_STR.
        /// </summary>
        public string InsBS(string PieceId, int AutoFusion)
        {
            EbpOpenLine2 engine = new EbpOpenLine2(ConnectionString1, Base1);
            bool IsVersionSix = isVersionSix();
            bool IsVersionSevenB = isVersionSevenB();
            string StockId="";
            object scal = engine.oScalar("SELECT StorehouseId FROM Velrenia_StockOutCapture WHERE Id='" + SqlText(PieceId) + "'");
            if (scal != null) { StockId = scal.ToString(); }
            else
            {
                scal = engine.oScalar("SELECT Id FROM Storehouse WHERE Main='1'");
                StockId = scal.ToString();
            }
            DataSet CurrentBdd = engine.oDataSet("SELECT Id as id, ItemId as code, TrackingNumber as lot, Quantity as qte, StorehouseId as dep, LocationId as loc FROM Velrenia_StockOutCaptureLine WHERE CaptureId='" + SqlText(PieceId) + "'");
            DataSet CapturedBdd = CurrentBdd;
            if (AutoFusion == 1) { CurrentBdd = AutoFusionDepLoc(CurrentBdd); }
            string Result = engine.CheckArticles(CurrentBdd);
            if (Result == "")
            {
                // Builds a merged view even when CurrentBdd was already merged. The insert
                // receives both the line set and this per-location total.
                DataSet FusionBdd = AutoFusionDepLoc(CurrentBdd);
                engine.BeginTransaction();
                try { Result = engine.InsBSPME_STR(CurrentBdd, StockId, FusionBdd, IsVersionSix, IsVersionSevenB); }
                finally { engine.EndTransaction(Result == "OK"); }
            }
            if (Result == "OK")
            {
                this.CabUpdate("Velrenia_StockOutCaptureLine", "CaptureId='" + SqlText(PieceId) + "'");
                engine.oNonQuery("DELETE FROM Velrenia_StockOutCapture WHERE Id='" + SqlText(PieceId) + "'");
                DataRow[] LinesToDelete = CapturedBdd.Tables[0].Select();
                foreach (DataRow Line in LinesToDelete)
                {
                    engine.oNonQuery("DELETE FROM Velrenia_StockOutCaptureLine WHERE Id='" + SqlText(Line["id"].ToString()) + "'");
                }
            }
            return Result;
        }

        /// <summary>
        /// Merges rows that share item code, lot, storehouse and location, summing their
        /// quantities. This only happens for items whose tracking mode is Standard or Lot. Other
        /// tracking modes keep one output row per input row. The result is a new DataSet with all
        /// values stored as strings.
        /// </summary>
        private DataSet AutoFusionDepLoc(DataSet CurrentBdd)
        {
            EbpOpenLine2 engine = new EbpOpenLine2(ConnectionString1, Base1);
            DataSet NewBdd = new DataSet("Bdd");
            DataTable Piece = new DataTable("Piece");
            NewBdd.Tables.Add(Piece);
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("id"));
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("code"));
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("lot"));
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("qte"));
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("dep"));
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("loc"));
            // Sorting by code, dep, loc decides which source row's id survives in each group: the
            // first one in this order.
            DataRow[] srcRows = CurrentBdd.Tables[0].Select("","code, dep, loc");
            foreach (DataRow srcRow in srcRows)
            {
                // The tracking mode is looked up once per source row, so a line set with n rows
                // makes n lookups through the engine.
                EbpOpenLine2.TrackingMode iTrackMode = engine.GetTrackingMode(srcRow["code"].ToString());
                DataRow[] dstRows = NewBdd.Tables[0].Select("code='" + SqlText(srcRow["code"].ToString()) + "' AND lot='" + SqlText(srcRow["lot"].ToString()) + "' AND dep='" + SqlText(srcRow["dep"].ToString()) + "' AND loc='" + SqlText(srcRow["loc"].ToString()) + "'");
                if (iTrackMode == EbpOpenLine2.TrackingMode.Standard || iTrackMode == EbpOpenLine2.TrackingMode.Lot)
                {
                    if (dstRows.Length == 1)
                    {
                        double Val2add = Convert.ToDouble(srcRow["qte"].ToString());
                        double ValInit = Convert.ToDouble(dstRows[0]["qte"].ToString());
                        double Result = Val2add + ValInit;
                        dstRows[0]["qte"] = Result.ToString();
                    }
                    else
                    {
                        NewBdd.Tables[0].Rows.Add(srcRow["id"].ToString(),
                                                    srcRow["code"].ToString(),
                                                    srcRow["lot"].ToString(),
                                                    srcRow["qte"].ToString(),
                                                    srcRow["dep"].ToString(),
                                                    srcRow["loc"].ToString());
                    }
                }
                else
                {
                    // Items outside Standard and Lot tracking are never summed, even if lot and
                    // place match, so each keeps its own quantity line.
                    NewBdd.Tables[0].Rows.Add(srcRow["id"].ToString(),
                                                    srcRow["code"].ToString(),
                                                    srcRow["lot"].ToString(),
                                                    srcRow["qte"].ToString(),
                                                    srcRow["dep"].ToString(),
                                                    srcRow["loc"].ToString());
                }
            }
            // Marks all added rows unchanged so the new DataSet carries no pending row states.
            NewBdd.AcceptChanges();
            return NewBdd;
        }
        
        /// <summary>
        /// Same merge as AutoFusionDepLoc without the place columns. Rows group on item code and
        /// lot only, sorted by code, and only Standard or Lot tracked items are summed.
        /// </summary>
        private DataSet AutoFusion(DataSet CurrentBdd)
        {
            EbpOpenLine2 engine = new EbpOpenLine2(ConnectionString1, Base1);
            DataSet NewBdd = new DataSet("Bdd");
            DataTable Piece = new DataTable("Piece");
            NewBdd.Tables.Add(Piece);
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("id"));
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("code"));
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("lot"));
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("qte"));
            DataRow[] srcRows = CurrentBdd.Tables[0].Select("", "code");
            foreach (DataRow srcRow in srcRows)
            {
                EbpOpenLine2.TrackingMode iTrackMode = engine.GetTrackingMode(srcRow["code"].ToString());
                DataRow[] dstRows = NewBdd.Tables[0].Select("code='" + SqlText(srcRow["code"].ToString()) + "' AND lot='" + SqlText(srcRow["lot"].ToString()) + "'");
                if (iTrackMode == EbpOpenLine2.TrackingMode.Standard || iTrackMode == EbpOpenLine2.TrackingMode.Lot)
                {
                    if (dstRows.Length == 1)
                    {
                        double Val2add = Convert.ToDouble(srcRow["qte"].ToString());
                        double ValInit = Convert.ToDouble(dstRows[0]["qte"].ToString());
                        double Result = Val2add + ValInit;
                        dstRows[0]["qte"] = Result.ToString();
                    }
                    else
                    {
                        NewBdd.Tables[0].Rows.Add(srcRow["id"].ToString(),
                                                    srcRow["code"].ToString(),
                                                    srcRow["lot"].ToString(),
                                                    srcRow["qte"].ToString());
                    }
                }
                else
                {
                    NewBdd.Tables[0].Rows.Add(srcRow["id"].ToString(),
                                                    srcRow["code"].ToString(),
                                                    srcRow["lot"].ToString(),
                                                    srcRow["qte"].ToString());
                }
            }
            NewBdd.AcceptChanges();
            return NewBdd;
        }

        /// <summary>
        /// Merges purely by item code with no lot or tracking check. It sums quantities into the
        /// first row seen for each code.
        /// </summary>
        private DataSet AutoFusionSTD(DataSet CurrentBdd)
        {
            DataSet NewBdd = new DataSet("Bdd");
            DataTable Piece = new DataTable("Piece");
            NewBdd.Tables.Add(Piece);
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("id"));
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("code"));
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("qte"));
            DataRow[] srcRows = CurrentBdd.Tables[0].Select("","code");
            foreach (DataRow srcRow in srcRows)
            {
                // The filter can match at most one row, because a code is added only when no row
                // for it exists yet.
                DataRow[] dstRows = NewBdd.Tables[0].Select("code='" + SqlText(srcRow["code"].ToString()) + "'");
                if (dstRows.Length == 1)
                {
                    double Val2add = Convert.ToDouble(srcRow["qte"].ToString());
                    double ValInit = Convert.ToDouble(dstRows[0]["qte"].ToString());
                    double Result = Val2add + ValInit;
                    dstRows[0]["qte"] = Result.ToString();
                }
                else
                {
                    NewBdd.Tables[0].Rows.Add(srcRow["id"].ToString(),
                                                    srcRow["code"].ToString(),
                                                    srcRow["qte"].ToString());
                }
            }
            NewBdd.AcceptChanges();
            return NewBdd;
        }

        /// <summary>
        /// Merges sale order lines that share both item code and price, summing quantities. For
        /// example, (A, qte 1, prix 10) and (A, qte 2, prix 10) become one row with qte "3". A
        /// third line (A, prix 12) stays separate.
        /// </summary>
        private DataSet AutoFusionPrix(DataSet CurrentBdd)
        {
            DataSet NewBdd = new DataSet("Bdd");
            DataTable Piece = new DataTable("Piece");
            NewBdd.Tables.Add(Piece);
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("id"));
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("code"));
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("qte"));
            NewBdd.Tables["Piece"].Columns.Add(new DataColumn("prix"));
            DataRow[] srcRows = CurrentBdd.Tables[0].Select("", "code");
            foreach (DataRow srcRow in srcRows)
            {
                // Price is compared as text, so "10" and "10.00" count as different prices.
                DataRow[] dstRows = NewBdd.Tables[0].Select("code='" + SqlText(srcRow["code"].ToString()) + "' AND prix='" + SqlText(srcRow["prix"].ToString()) + "'");
                if (dstRows.Length == 1)
                {
                    double Val2add = Convert.ToDouble(srcRow["qte"].ToString());
                    double ValInit = Convert.ToDouble(dstRows[0]["qte"].ToString());
                    double Result = Val2add + ValInit;
                    dstRows[0]["qte"] = Result.ToString();
                }
                else
                {
                    NewBdd.Tables[0].Rows.Add(srcRow["id"].ToString(),
                                                    srcRow["code"].ToString(),
                                                    srcRow["qte"].ToString(),
                                                    srcRow["prix"].ToString());
                }
            }
            NewBdd.AcceptChanges();
            return NewBdd;
        }

        /// <summary>
        /// Copies each non-blank Cab value from the given capture rows into Item.BarCode for the
        /// matching ItemId. Every exception is swallowed, so barcode problems never change an
        /// import's returned result.
        /// </summary>
        private void CabUpdate(string Table, string Clause)
        {
            try
            {
                EbpOpenLine2 engine = new EbpOpenLine2(ConnectionString1, Base1);
                // Table and Clause are inserted into the SQL unescaped. Callers pass fixed table
                // names and a clause already built with SqlText.
                DataSet bddCabUpdate = engine.oDataSet("SELECT ItemId, Cab FROM " + Table + " WHERE " + Clause);
                DataRow[] lignesCabUpdate = bddCabUpdate.Tables[0].Select();
                foreach (DataRow ligne in lignesCabUpdate)
                {
                    // Blank or whitespace-only barcodes are skipped, so an item's existing barcode
                    // is never cleared.
                    if (ligne["Cab"].ToString().Trim() != "")
                    {
                        engine.oNonQuery("UPDATE Item SET BarCode='" + ligne["Cab"].ToString().Replace("'", "''") + "' WHERE Id='" + ligne["ItemId"].ToString().Replace("'", "''") + "'");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns "OK" or the exception message. ID "1" selects set 1 and any other value selects
        /// set 2.
        /// </summary>
        public string ConnectionTest(string ConnectionID)
        {
            try
            {
                string ConnectionString = "";
                string Base = "";
                string Mode = "";
                if (ConnectionID == "1")
                {
                    ConnectionString = this.ConnectionString1;
                    Base = this.Base1;
                    Mode = this.Mode1;
                }
                else
                {
                    ConnectionString = this.ConnectionString2;
                    Base = this.Base2;
                    Mode = this.Mode2;
                }
                // A mode other than "SQL" attempts no connection and still reports "OK".
                if (Mode == "SQL")
                {
                    using (SqlConnection oConnection = new SqlConnection(ConnectionString))
                    {
                        oConnection.Open();
                        oConnection.ChangeDatabase(Base);
                        oConnection.Close();
                    }
                }

                // Failures are logged to the daily log file as well as returned.
                return "OK";
            }
            catch (Exception ex)
            {
                this.Log("ConnectionTest", ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Lists user databases on the given server, one name per line with CRLF, and sets NbLignes
        /// to the count. The markers "NOLINE", "NOTABLE" and "NULL" stand in for the empty cases.
        /// On error, both Info and the return value carry the exception message.
        /// </summary>
        public string Sources(ref string Info, ref int NbLignes, string Server)
        {
            try
            {
                Info = ""; NbLignes = 0;
                
                SqlConnectionStringBuilder Builder = new SqlConnectionStringBuilder("User ID=sa;Password=YOUR_SA_PASSWORD;connection timeout=10");
                // Only the server is taken from the caller; the other connection options come from
                // the fixed builder string above.
                Builder.DataSource = Server;
                string ConnectionString = Builder.ConnectionString;
                DataSet rs = new DataSet();
                using (SqlConnection cnn = new SqlConnection(ConnectionString))
                {
                    cnn.Open();
                    // sysdatabases lists every database on the instance, and the four system
                    // databases are filtered out by name.
                    string Sql = "SELECT name FROM sysdatabases WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb')";
                    SqlDataAdapter oAdapter = new SqlDataAdapter(Sql, cnn);
                    oAdapter.Fill(rs); cnn.Close();
                }
                
                StringBuilder strbuild = new StringBuilder(); 
                // rs is always a new DataSet, so the "NULL" branch is reached only if that
                // changes. Fill normally adds a table, so "NOTABLE" appears only when nothing was
                // filled.
                if (rs != null)
                {
                    if (rs.Tables.Count > 0)
                    {
                        if (rs.Tables[0].Rows.Count > 0)
                        {
                            DataRow[] oRows = rs.Tables[0].Select();
                            NbLignes = oRows.Length;
                            foreach (DataRow oRow in oRows)
                            {
                                strbuild.Append(oRow[0].ToString() + "\r\n");
                            }
                        }
                        else { strbuild.Append("NOLINE"); }
                    }
                    else { strbuild.Append("NOTABLE"); }
                }
                else { strbuild.Append("NULL"); }
                return strbuild.ToString();
            }
            catch (Exception ex)
            {
                this.Log("Sources", ex);
                Info = ex.Message;
                return ex.Message;
            }
        }

        /// <summary>
        /// Runs arbitrary SQL on connection set 1 and returns the first result table as text.
        /// Values are tab-separated, each followed by a tab including the last one, and each row
        /// ends with CRLF.
        /// </summary>
        public string Query(ref string Info, ref int NbLignes, string Sql)
        {
            try
            {
                // The connection ID is fixed at "1", so the set-2 branch below is never taken
                // here.
                string ConnectionID = "1";
                string ConnectionString = ""; string Base = ""; string Mode = "";
                Info = ""; NbLignes = 0;
                DataSet Bdd=new DataSet();
                if (ConnectionID == "1")
                {
                    ConnectionString = this.ConnectionString1;
                    Base = this.Base1;
                    Mode = this.Mode1;
                }
                else
                {
                    ConnectionString = this.ConnectionString2;
                    Base = this.Base2;
                    Mode = this.Mode2;
                }
                // With a non-"SQL" mode, Bdd stays an empty DataSet with no tables, so the method
                // returns "NOTABLE".
                if (Mode == "SQL")
                {
                    using (SqlConnection cnn = new SqlConnection(ConnectionString))
                    {
                        cnn.Open(); cnn.ChangeDatabase(Base);
                        SqlDataAdapter oAdapter = new SqlDataAdapter(Sql, cnn);
                        oAdapter.Fill(Bdd); cnn.Close();
                    }
                }
                // The same empty-case markers as Sources are used, letting callers tell "no rows"
                // from "no result table".
                StringBuilder strbuild = new StringBuilder();
                if (Bdd != null)
                {
                    if (Bdd.Tables.Count > 0)
                    {
                        if (Bdd.Tables[0].Rows.Count > 0)
                        {
                            DataRow[] oRows = Bdd.Tables[0].Select();
                            int nb = Bdd.Tables[0].Columns.Count;
                            NbLignes = oRows.Length;
                            foreach (DataRow oRow in oRows)
                            {
                                for (int i = 0; i < nb; i++)
                                {
                                    // Line breaks and tabs inside values become spaces so they
                                    // cannot break the row and column separators. For example, a
                                    // row ("A", "x\ty") is rendered as "A\tx y\t\r\n".
                                    strbuild.Append(oRow[i].ToString().Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ') + "\t");
                                }
                                strbuild.Append("\r\n");
                            }
                        }
                        else { strbuild.Append("NOLINE"); }
                    }
                    else { strbuild.Append("NOTABLE"); }
                }
                else { strbuild.Append("NULL"); }
                return strbuild.ToString();
            }
            catch (Exception ex)
            {
                this.Log("Query : " + Sql + "\r\n", ex);
                Info = ex.Message;
                return ex.Message;
            }
        }

        /// <summary>
        /// Executes a statement on connection set 1 without a transaction. It returns "OK" or the
        /// exception message after logging it.
        /// </summary>
        public string NonQuery(string Sql)
        {
            try
            {
                string ConnectionID = "1";
                string ConnectionString = ""; string Base = ""; string Mode = "";
                if (ConnectionID == "1")
                {
                    ConnectionString = this.ConnectionString1;
                    Base = this.Base1;
                    Mode = this.Mode1;
                }
                else
                {
                    ConnectionString = this.ConnectionString2;
                    Base = this.Base2;
                    Mode = this.Mode2;
                }
                if (Mode == "SQL")
                {
                    using (SqlConnection cnn = new SqlConnection(ConnectionString))
                    {
                        cnn.Open(); cnn.ChangeDatabase(Base);
                        SqlCommand oCmd = new SqlCommand(Sql, cnn);
                        oCmd.ExecuteNonQuery(); cnn.Close();
                    }
                }
                // "OK" is also returned when Mode is not "SQL" and nothing was executed.
                return "OK";
            }
            catch (Exception ex)
            {
                this.Log("NonQuery : " + Sql + "\r\n", ex);
                return ex.Message;
            }
        }
        
        /// <summary>
        /// Appends an entry to a per-day text file under a Logs folder in the current directory,
        /// creating the folder if needed. Each entry starts with a separator line and the time.
        /// </summary>
        private void Log(string Txt, Exception ex)
        {
            if (!Directory.Exists(Environment.CurrentDirectory + "\\Logs"))
            {
                Directory.CreateDirectory(Environment.CurrentDirectory + "\\Logs");
            }
            // One file per calendar day, named yyyy-MM-dd.txt, so entries from the same day
            // accumulate in one file.
            string fichier = DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            string heure = DateTime.Now.ToString("HH:mm:ss");
            string ExSource = ""; string ExTarget = ""; string ExMessage = ""; string ExTrace = "";
            if (ex != null)
            {
                ExSource = ex.Source;
                ExTarget = ex.TargetSite.Name;
                ExMessage = ex.Message;
                ExTrace = ex.StackTrace;
                Txt = "//-----------------------------------------------------------------------------\r\n" + heure + "\t" + Txt + " => " + ExSource + " => " + ExTarget + " => " + ExMessage + "\r\n----------\r\n" + ExTrace + "\r\n";
            }
            else { Txt = "//-----------------------------------------------------------------------------\r\n" + heure + "\t" + Txt + "\r\n"; }
            // The system's default ANSI encoding is used, so the file's bytes depend on the
            // machine's code page.
            File.AppendAllText(Environment.CurrentDirectory + "\\Logs\\" + fichier, Txt, System.Text.Encoding.Default);
        }
    }
}
