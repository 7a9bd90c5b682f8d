/*
 * Builds and runs SQL against the configured database for this partial class. Item reads return
 * DataSets, and SqlUpd and SqlIns turn name/value collections into UPDATE and INSERT text without
 * running it. Each executor (oScalar, both oDataSet overloads, oNonQuery, oNonQueryMsg) gets its
 * connection from Connect and gives it back through Release. So after BeginTransaction, all their
 * statements share one connection and transaction until EndTransaction commits or rolls back. The
 * executors catch every exception, log it to a dated file under the Logs folder, and return null
 * or false instead of throwing, so callers have to check the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Text;
using System.Windows.Forms;

using System.Globalization;
using System.Threading;

namespace GalleDor
{
    internal partial class EbpOpenLine2
    {

        #region Proprietes

        public enum TrackingMode
        {
            Standard,
            Serie,
            Lot
        };

        public enum DevidageResult
        {
            OK,
            PB,
            WG
        };
        #endregion

        #region EBP DAO DS
        /// <summary>
        /// Retourne un dataset à partir d'une table et d'un id de la table
        /// </summary>
        /// <param name="Table">Nom table</param>
        /// <param name="Id">Id</param>
        /// <param name="Fields">Tableau des champs à extraire</param>
        /// <param name="Alias">Tableau des alias</param>
        DataSet DsToFields(string Table, string Id, string[] Fields, string[] Alias)
        {
            // Fields and Alias are read in parallel, so Alias needs at least as many entries as
            // Fields; for example Table "Item", Fields {"DesCom","Id"}, Alias {"D","I"} gives
            // SELECT DesCom as D, Id as I FROM Item WHERE Id=@Id.
            string Sql = "SELECT ";
            for (int i = 0; i < Fields.Length; i++)
                Sql += Fields[i] + " as " + Alias[i] + ", ";

            // Cuts the trailing ", " left by the loop, which assumes Fields has at least one
            // entry.
            Sql = Sql.Substring(0, Sql.Length - 2);

            Sql += " FROM " + Table + " ";
            Sql += "WHERE Id=@Id";
            // A null Id is sent as DBNull, because a SqlParameter whose value is null counts as
            // not supplied and the command fails.
            return oDataSet(Sql, new SqlParameter[] { new SqlParameter("@Id", (object)Id ?? DBNull.Value) });
        }

        /// <summary>
        /// Reads one item row by Id; it matches ArticleStock column for column except that
        /// ItemValue comes from PurchasePrice here and from CostPrice there.
        /// </summary>
        DataSet Article(string ItemId)
        {
            string Sql = "SELECT ";
            Sql += "DesCom as Description, ";
            Sql += "DesComClear as DescriptionClear, ";
            Sql += "Id as ItemId, ";
            Sql += "UnitId as UnitId, ";
            Sql += "PurchasePrice as ItemValue, ";
            Sql += "ManageStock as ManageStock, ";
            Sql += "Pump as Pump ";
            Sql += "FROM Item ";
            Sql += "WHERE Id=@Id";
            return oDataSet(Sql, new SqlParameter[] { new SqlParameter("@Id", (object)ItemId ?? DBNull.Value) });
        }

        DataSet ArticleStock(string ItemId)
        {
            string Sql = "SELECT ";
            Sql += "DesCom as Description, ";
            Sql += "DesComClear as DescriptionClear, ";
            Sql += "Id as ItemId, ";
            Sql += "UnitId as UnitId, ";
            Sql += "CostPrice as ItemValue, ";
            Sql += "ManageStock as ManageStock, ";
            Sql += "Pump as Pump ";
            Sql += "FROM Item ";
            Sql += "WHERE Id=@Id";
            return oDataSet(Sql, new SqlParameter[] { new SqlParameter("@Id", (object)ItemId ?? DBNull.Value) });
        }

        /// <summary>
        /// Makes the decimal mark match the current thread's culture so double.Parse can read it:
        /// with a comma culture "12.5" becomes "12,5", with a dot culture "12,5" becomes "12.5",
        /// and any other separator leaves the text as it is.
        /// </summary>
        string StringToNumber(string NumStr)
        {
            CultureInfo ci = Thread.CurrentThread.CurrentCulture; 
            switch (ci.NumberFormat.NumberDecimalSeparator)
                {
                    case ",":
                        NumStr = NumStr.Replace('.', ',');
                        break;
                    case ".":
                        NumStr = NumStr.Replace(',', '.');
                        break;
                }
            return NumStr;
        }




        
        // The transaction of the document being written. While it is open, every query of this
        // object runs on its connection, so that a failure midway leaves nothing behind.
        private SqlConnection TransactionConnection;
        private SqlTransaction Transaction;

        /// <summary>
        /// Until EndTransaction, Connect hands out this connection; EndTransaction must come after
        /// this call, since its Commit or Rollback uses Transaction.
        /// </summary>
        public void BeginTransaction()
        {
            TransactionConnection = new SqlConnection(EbpConnectionString);
            TransactionConnection.Open();
            // The database is picked by name after opening, here as in Connect and TestConnection,
            // so EbpName decides the target database.
            TransactionConnection.ChangeDatabase(EbpName);
            Transaction = TransactionConnection.BeginTransaction();
        }

        // Commits the transaction, or rolls it back, and closes its connection.
        public void EndTransaction(bool Commit)
        {
            if (Commit)
                Transaction.Commit();
            else
                Transaction.Rollback();
            TransactionConnection.Close();
            // Clearing Transaction is what makes Connect open a fresh connection per call again;
            // TransactionConnection still refers to the closed connection, which Release only
            // compares against.
            Transaction = null;
        }

        // The open transaction's connection, or a new one opened on the database.
        private SqlConnection Connect()
        {
            if (Transaction != null)
                return TransactionConnection;
            SqlConnection cn = new SqlConnection(EbpConnectionString);
            cn.Open();
            cn.ChangeDatabase(EbpName);
            return cn;
        }

        // Closes a connection from Connect, but not the transaction's.
        private void Release(SqlConnection cn)
        {
            if (cn != null && cn != TransactionConnection)
                cn.Close();
        }

        public object oScalar(string Sql)
        {
            SqlConnection cn = null;
            try
            {
                cn = Connect();
                // Outside a transaction Transaction is null, which SqlCommand accepts; inside one
                // it must be set, because a command on a connection with a pending local
                // transaction is rejected without it.
                SqlCommand cm = new SqlCommand(Sql, cn, Transaction);
                // Returns the first column of the first row; null comes back both when no row
                // exists and when the catch ran, while a SQL NULL value arrives as DBNull.
                return cm.ExecuteScalar();
            }
            catch (Exception ex)
            {
                Log("oScalar\r\n" + Sql, ex);
                return null;
            }
            finally
            {
                // Runs on success and failure alike, so outside a transaction each call opens and
                // closes its own connection.
                Release(cn);
            }
        }

        public DataSet oDataSet(string Sql)
        {
            SqlConnection cn = null;
            try
            {
                cn = Connect();
                // The adapter finds the connection already open and leaves it open, so closing
                // stays with Release.
                SqlDataAdapter da = new SqlDataAdapter(Sql, cn);
                da.SelectCommand.Transaction = Transaction;
                DataSet ds = new DataSet();
                da.Fill(ds);
                return ds;
            }
            catch (Exception ex)
            {
                Log("oDataSet\r\n" + Sql, ex);
                return null;
            }
            finally
            {
                Release(cn);
            }
        }

        /// <summary>
        /// Serves DsToFields, Article and ArticleStock; a SqlParameter already in another command's
        /// collection is rejected, so each call needs a new array.
        /// </summary>
        private DataSet oDataSet(string Sql, SqlParameter[] Parameters)
        {
            SqlConnection cn = null;
            try
            {
                cn = Connect();
                SqlDataAdapter da = new SqlDataAdapter(Sql, cn);
                da.SelectCommand.Transaction = Transaction;
                da.SelectCommand.Parameters.AddRange(Parameters);
                DataSet ds = new DataSet();
                da.Fill(ds);
                return ds;
            }
            catch (Exception ex)
            {
                Log("oDataSet\r\n" + Sql, ex);
                return null;
            }
            finally
            {
                Release(cn);
            }
        }

        /// <summary>
        /// True means the statement ran without an exception, even if it changed no row; false
        /// means the error was logged.
        /// </summary>
        public bool oNonQuery(string Sql)
        {
            SqlConnection cn = null;
            try
            {
                cn = Connect();
                SqlCommand cm = new SqlCommand(Sql, cn, Transaction);
                cm.ExecuteNonQuery();

                return true;
            }
            catch (Exception ex)
            {
                Log("oNonQuery\r\n" + Sql + "\r\n", ex);
                return false;
            }
            finally
            {
                Release(cn);
            }
        }

        public bool oNonQueryMsg(string Sql)
        {
            // Column names whose presence in the error message marks a rejected invoicing or
            // delivery address.
            string[] KeyAddress = { "InvoicingAddress_ZipCode", "InvoicingAddress_City", "InvoicingAddress_CountryIsoCode", "DeliveryAddress_ZipCode", "DeliveryAddress_City", "DeliveryAddress_CountryIsoCode" };
                                     
            SqlConnection cn = null;
            try
            {
                cn = Connect();
                SqlCommand cm = new SqlCommand(Sql, cn, Transaction);
                cm.ExecuteNonQuery();

                return true;
            }
            catch (Exception ex)
            {
                Log("oNonQueryMsg\r\n" + Sql + "\r\n", ex);


                // The message box appears only when the error text names one of these columns;
                // either way the error is logged and false is returned.
                bool BadAddress = false;
                foreach (string s in KeyAddress)
                    if (ex.Message.Contains(s))
                        BadAddress = true;

                if (BadAddress)
                {
                    MessageBox.Show("Impossible d'envoyer cette commande.\r\n\r\nVeuillez vérifier les adresses de facturation et de livraison\r\nde votre client dans EBP avant d'envoyer cette commande.", "Erreur de transmission", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }

                return false;
            }
            finally
            {
                Release(cn);
            }
        }


        /// <summary>
        /// Builds an UPDATE text; for example Table "Item" with Price="12,5", Name="O'Neil",
        /// Stamp="CURRENT_TIMESTAMP" and Id "A1" gives UPDATE Item SET
        /// Price='12.5',Name='O''Neil',Stamp=CURRENT_TIMESTAMP WHERE Id='A1'.
        /// </summary>
        string SqlUpd(string Table, NameValueCollection Fields, string Id)
        {
            string Val = "";
            string Field = "";
            foreach (string f in Fields)
            {
                // The indexer joins every value of a repeated key with commas, so a key added
                // twice yields "a,b"; values must be non-null, since Replace is called on them.
                Val = Fields[f];
                if (f == "ItemId")
                {
                    Val = Val.Replace("'", "''");
                    Field += f + "='" + Val + "',";
                }
                else if (Val == "NEWID()" || Val == "CURRENT_TIMESTAMP")
                {
                    Field += f + "=" + Val + ",";
                }
                else
                {
                    try
                    {
                        // The parse only serves as a test: success keeps the text without doubling
                        // quotes, failure sends the value to the catch.
                        double Num=0d;
                        CultureInfo ci = Thread.CurrentThread.CurrentCulture;
                        switch (ci.NumberFormat.NumberDecimalSeparator)
                        {
                            case ",":
                                Num = double.Parse(Val.Replace('.', ','));
                                break;
                            case ".":
                                Num = double.Parse(Val.Replace(',', '.'));
                                break;
                        }

                        // A number keeps its text, so "0612" or a long code stays as written;
                        // only a decimal comma becomes a dot.
                        Val = Val.Replace(',', '.');
                    }
                    catch
                    {
                        Val = Val.Replace("'", "''");
                    }
                    finally
                    {
                        // Adds the value in quotes on both paths, so numbers are also written as
                        // quoted text.
                        Field += f + "='" + Val + "',";
                    }

                }
            }
            // Drops the last comma; an empty collection gives a length of -1 and Substring throws.
            Field = Field.Substring(0, Field.Length - 1);

            
            // A null Id becomes Id='', and apostrophes in Id are doubled like those in the values.
            string Sql = "UPDATE " + Table + " SET " + Field + " WHERE Id='" + (Id ?? "").Replace("'", "''") + "'";
            return Sql;
        }

        /// <summary>
        /// Follows SqlUpd's rules with two differences: "NULL" is written unquoted (SqlUpd quotes
        /// it), and SpecialValues columns skip the number step; with a comma culture ItemId="10,5"
        /// stays '10,5', while another column holding "10,5" becomes '10.5'.
        /// </summary>
        string SqlIns(string Table, NameValueCollection Fields)
        {
            string Val = "";
            string Field = "(";
            string FieldValue = "(";
            foreach (string f in Fields)
            {
                Field += f + ",";

                Val = Fields[f];
                string[] SpecialValues = { "ItemId", "TrackingNumber", "DeliveryAddress_ZipCode", "InvoicingAddress_ZipCode", "CustomerId", "SupplierId" };
                if (TreatedAsString(f, SpecialValues))
                {
                    Val = Val.Replace("'", "''");
                    FieldValue += "'" + Val + "',";
                }
                else if (Val == "NEWID()" || Val == "CURRENT_TIMESTAMP" || Val == "NULL")
                {
                    FieldValue += Val + ",";
                }
                else
                {
                    try
                    {
                        double Num = 0d;
                        CultureInfo ci = Thread.CurrentThread.CurrentCulture;
                        switch (ci.NumberFormat.NumberDecimalSeparator)
                        {
                            case ",":
                                Num = double.Parse(Val.Replace('.', ','));
                                break;
                            case ".":
                                Num = double.Parse(Val.Replace(',', '.'));
                                break;
                        }

                        // A number keeps its text, so "0612" or a long code stays as written;
                        // only a decimal comma becomes a dot.
                        Val = Val.Replace(',', '.');
                    }
                    catch
                    {
                        Val = Val.Replace("'", "''");
                    }
                    finally
                    {
                    FieldValue += "'" + Val + "',";
                    }
                }
            }
            // Both lists lose their last comma and gain the closing parenthesis; with no fields
            // each one reduces to ")".
            Field = Field.Substring(0, Field.Length - 1)+")";
            FieldValue = FieldValue.Substring(0, FieldValue.Length - 1)+")";

            
            // T-SQL allows INSERT without INTO, giving for example INSERT Item (ItemId,Qty) VALUES
            // ('A1','2').
            string Sql = "INSERT " + Table+" ";
            Sql += Field;
            Sql += " VALUES ";
            Sql += FieldValue;

            return Sql;
        }
        #endregion

        #region Autres
 
        /// <summary>
        /// Opens its own connection rather than using Connect, so an open transaction has no effect
        /// here; any exception, including one from ChangeDatabase, yields false.
        /// </summary>
        public bool TestConnection()
        {
            SqlConnection cn = new SqlConnection(EbpConnectionString);
            try
            {
                cn.Open();
                cn.ChangeDatabase(EbpName);
                cn.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// True only when Value equals an entry exactly, case included; an empty list gives false.
        /// </summary>
        public bool TreatedAsString(string Value, string[] SpecialValues)
        {
            bool SpecialValue = false;
            foreach (string f in SpecialValues)
                if (Value == f)
                {
                    SpecialValue = true;
                    break;
                }
            return SpecialValue;
        }

        
        /// <summary>
        /// Reads only the first table, numbering rows from 1 and pairing each column name, padded
        /// to 60 characters, with the row's value.
        /// </summary>
        public void ShowDS(DataSet oDs)
        {
            int i = 1;
            foreach (DataRow oDr in oDs.Tables[0].Rows)
            {
                Print(i + "//----------------------------------------------------------------------------------------------------------------------------------------------------------------------------------------------------");
                for (int c = 0; c < oDs.Tables[0].Columns.Count; c++)
                {
                    Print(oDs.Tables[0].Columns[c].ColumnName.PadRight(60, ' ') + oDr[c]);
                }
                Print("//----------------------------------------------------------------------------------------------------------------------------------------------------------------------------------------------------");
                i++;
            }
        }

        void ShowNVC(NameValueCollection nvc)
        {
            
            foreach (string f in nvc)
            {
                Print(f.PadRight(60, ' ') + nvc[f]);
            }
            Print("//----------------------------------------------------------------------------------------------------------------------------------------------------------------------------------------------------");
        }
        private void Print(string txt)
        {
        }

        /// <summary>
        /// Appends to Logs\SQL_ plus the date under the process's current directory, which need not
        /// be the executable's folder; the text goes in as given, with no time or line break added.
        /// </summary>
        private void LogSql(string Txt)
        {
            string Dir = Environment.CurrentDirectory + "\\Logs";
            if (!Directory.Exists(Dir))
                Directory.CreateDirectory(Dir);
            string FilePath = "SQL_"+DateTime.Now.ToString("yyyy-MM-dd")+".txt";
            File.AppendAllText(Environment.CurrentDirectory + "\\Logs\\" + FilePath, Txt, Encoding.Default);
        }

        private void Log(string Txt)
        {
            string Dir = Environment.CurrentDirectory + "\\Logs";
            if (!Directory.Exists(Dir))
                Directory.CreateDirectory(Dir);
            string FilePath = DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            File.AppendAllText(Environment.CurrentDirectory + "\\Logs\\" + FilePath, Txt, Encoding.Default);
        }
        /// <summary>
        /// Each entry opens with a dashed line and the time, then the context passed in and, for an
        /// exception, its source, method name, message and stack trace.
        /// </summary>
        private void Log(string Txt, Exception ex)
        {
            string Dir = Environment.CurrentDirectory + "\\Logs";
            if (!Directory.Exists(Dir))
                Directory.CreateDirectory(Dir);
            // One file per day: entries of the same date append to the same file in the system
            // default encoding.
            string FilePath = DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            string Time = DateTime.Now.ToString("HH:mm:ss");

            string ExSource = "";
            string ExSite = "";
            string ExMessage = "";
            string ExStack = "";
            if (ex != null)
            {
                ExSource = ex.Source;
                ExSite = ex.TargetSite.Name;
                ExMessage = ex.Message;
                ExStack = ex.StackTrace;

                Txt = "//-----------------------------------------------------------------------------\r\n" + Time + "\t" + Txt + " => " + ExSource + " => " + ExSite + " => " + ExMessage + "\r\n----------\r\n" + ExStack + "\r\n";
            }
            else
            {
                Txt = "//-----------------------------------------------------------------------------\r\n" + Time + "\t" + Txt + "\r\n";
            }
            File.AppendAllText(Environment.CurrentDirectory + "\\Logs\\" + FilePath, Txt, Encoding.Default);
        }
        #endregion
    }
}
